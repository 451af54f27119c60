// Stand-in for the ItemQualities mod: quality tiers, a group of one def a tier per base item or equipment, the catalog between tiers, and its content load.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using ItemQualities.ContentManagement;
using RoR2;
using UnityEngine;

namespace ItemQualities
{
    public enum QualityTier { None = -1, Uncommon, Rare, Epic, Legendary }

    public struct ItemQualityCounts
    {
        public int UncommonCount, RareCount, EpicCount, LegendaryCount;
        public static readonly ItemQualityCounts zero = default;
        public int TotalQualityCount => UncommonCount + RareCount + EpicCount + LegendaryCount;

        public QualityTier HighestQuality =>
            LegendaryCount > 0 ? QualityTier.Legendary : EpicCount > 0 ? QualityTier.Epic :
            RareCount > 0 ? QualityTier.Rare : UncommonCount > 0 ? QualityTier.Uncommon : QualityTier.None;
    }

    // The base def and one def a tier, indexed by tier + 1.
    public class ItemQualityGroup : ScriptableObject
    {
        internal ItemDef[] defs;
        public ItemIndex BaseItemIndex => defs[0].itemIndex;
        public ItemIndex GetItemIndex(QualityTier tier) => defs[(int)tier + 1].itemIndex;
    }

    public class EquipmentQualityGroup : ScriptableObject
    {
        internal EquipmentDef[] defs;
        public EquipmentIndex BaseEquipmentIndex => defs[0].equipmentIndex;
        public EquipmentIndex GetEquipmentIndex(QualityTier tier) => defs[(int)tier + 1].equipmentIndex;
    }

    public static class QualityCatalog
    {
        internal static readonly List<ItemQualityGroup> itemGroups = new List<ItemQualityGroup>();
        internal static readonly List<EquipmentQualityGroup> equipmentGroups = new List<EquipmentQualityGroup>();
        private static readonly QualityTier[] tiers = { QualityTier.None, QualityTier.Uncommon, QualityTier.Rare, QualityTier.Epic, QualityTier.Legendary };

        public static QualityTier GetQualityTier(EquipmentIndex index) =>
            equipmentGroups.SelectMany(g => tiers.Where(t => g.GetEquipmentIndex(t) == index)).DefaultIfEmpty(QualityTier.None).First();

        public static QualityTier GetQualityTier(ItemIndex index) =>
            itemGroups.SelectMany(g => tiers.Where(t => g.GetItemIndex(t) == index)).DefaultIfEmpty(QualityTier.None).First();

        // An equipment outside every group is its own None tier and has no other.
        public static EquipmentIndex GetEquipmentIndexOfQuality(EquipmentIndex index, QualityTier tier)
        {
            var group = equipmentGroups.FirstOrDefault(g => tiers.Any(t => g.GetEquipmentIndex(t) == index));
            return group ? group.GetEquipmentIndex(tier) : tier == QualityTier.None ? index : EquipmentIndex.None;
        }

        public static ItemIndex GetItemIndexOfQuality(ItemIndex index, QualityTier tier)
        {
            var group = itemGroups.FirstOrDefault(g => tiers.Any(t => g.GetItemIndex(t) == index));
            return group ? group.GetItemIndex(tier) : tier == QualityTier.None ? index : ItemIndex.None;
        }

        public static QualityTier GetQualityTier(PickupIndex pickup)
        {
            var def = PickupCatalog.GetPickupDef(pickup);
            if (def == null) return QualityTier.None;
            return def.itemIndex != ItemIndex.None ? GetQualityTier(def.itemIndex) : GetQualityTier(def.equipmentIndex);
        }

        public static PickupIndex GetPickupIndexOfQuality(PickupIndex pickup, QualityTier tier)
        {
            var def = PickupCatalog.GetPickupDef(pickup);
            if (def == null) return PickupIndex.none;
            return def.itemIndex != ItemIndex.None
                ? PickupCatalog.FindPickupIndex(GetItemIndexOfQuality(def.itemIndex, tier))
                : PickupCatalog.FindPickupIndex(GetEquipmentIndexOfQuality(def.equipmentIndex, tier));
        }
    }

    [BepInPlugin("com.Gorakh.ItemQualities", "ItemQualities", "1.0.0")]
    public class ItemQualitiesPlugin : BaseUnityPlugin
    {
        private void Awake() => RoR2Application.onLoadContent += QualityContentManager.LoadContent;
    }
}

namespace ItemQualities.ContentManagement
{
    public class QualityContentLoadArgs
    {
        public IProgress<float> ProgressReceiver = new Progress<float>();

        public ItemQualityGroup CreateItemQualityGroup(ItemDef baseDef)
        {
            var group = ScriptableObject.CreateInstance<ItemQualityGroup>();
            group.defs = new[] { baseDef }.Concat(Enum.GetNames(typeof(QualityTier)).Skip(1).Select(tier =>
            {
                var def = ScriptableObject.CreateInstance<ItemDef>();
                def.name = baseDef.name + tier;
                def.nameToken = baseDef.nameToken;
                return def;
            })).ToArray();
            QualityCatalog.itemGroups.Add(group);
            return group;
        }

        public EquipmentQualityGroup CreateEquipmentQualityGroup(EquipmentDef baseDef)
        {
            var group = ScriptableObject.CreateInstance<EquipmentQualityGroup>();
            group.defs = new[] { baseDef }.Concat(Enum.GetNames(typeof(QualityTier)).Skip(1).Select(tier =>
            {
                var def = ScriptableObject.CreateInstance<EquipmentDef>();
                def.name = baseDef.name + tier;
                def.nameToken = baseDef.nameToken;
                def.cooldown = baseDef.cooldown;
                return def;
            })).ToArray();
            QualityCatalog.equipmentGroups.Add(group);
            return group;
        }
    }

    public static class QualityContentManager
    {
        public delegate IEnumerator LoadContentAsyncDelegate(QualityContentLoadArgs args);
        public static event LoadContentAsyncDelegate LoadContentAsync;

        // Runs each mod's loader to its end, nested enumerators included, before the game builds its catalogs.
        internal static void LoadContent()
        {
            if (LoadContentAsync == null) return;
            foreach (LoadContentAsyncDelegate load in LoadContentAsync.GetInvocationList())
            {
                var stack = new Stack<IEnumerator>();
                stack.Push(load(new QualityContentLoadArgs()));
                while (stack.Count > 0)
                {
                    if (!stack.Peek().MoveNext()) stack.Pop();
                    else if (stack.Peek().Current is IEnumerator inner) stack.Push(inner);
                }
            }
        }
    }
}

namespace ItemQualities.Utilities.Extensions
{
    public static class InventoryExtensions
    {
        public static ItemQualityCounts GetItemCountsEffective(this Inventory inventory, ItemQualityGroup group) => new ItemQualityCounts
        {
            UncommonCount = inventory.GetItemCount(group.GetItemIndex(QualityTier.Uncommon)),
            RareCount = inventory.GetItemCount(group.GetItemIndex(QualityTier.Rare)),
            EpicCount = inventory.GetItemCount(group.GetItemIndex(QualityTier.Epic)),
            LegendaryCount = inventory.GetItemCount(group.GetItemIndex(QualityTier.Legendary)),
        };
    }
}
