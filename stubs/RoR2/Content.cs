// Stand-in for Risk of Rain 2's content: item, equipment and buff defs, their catalogs, pickups, the vanilla buffs, languages and the game's load.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Builds the catalogs when RoR2Application.Load runs, from whatever defs exist at that moment.
    /// Items and equipment come from every live instance, and buffs from the nine vanilla defs plus
    /// mods' list. Each index is the def's position in its array, and pickups follow items, then
    /// equipment.
    /// </summary>
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum BuffIndex { None = -1 }

    public class ItemDef : ScriptableObject
    {
        public string nameToken;
        public ItemIndex itemIndex = ItemIndex.None;
    }

    public class EquipmentDef : ScriptableObject
    {
        public string nameToken;
        public float cooldown = 60f;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor;
        public bool isDebuff, canStack, isCooldown, isHidden;
        public Sprite iconSprite;
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public static class ItemCatalog
    {
        private static ItemDef[] defs = new ItemDef[0];
        public static int itemCount => defs.Length;
        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;

        // Every item def that exists when content loads gets its index.
        internal static void Init()
        {
            defs = Resources.FindObjectsOfTypeAll<ItemDef>();
            for (int i = 0; i < defs.Length; i++) defs[i].itemIndex = (ItemIndex)i;
        }
    }

    public static class EquipmentCatalog
    {
        private static EquipmentDef[] defs = new EquipmentDef[0];
        public static int equipmentCount => defs.Length;
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;

        internal static void Init()
        {
            defs = Resources.FindObjectsOfTypeAll<EquipmentDef>();
            for (int i = 0; i < defs.Length; i++) defs[i].equipmentIndex = (EquipmentIndex)i;
        }
    }

    public static class BuffCatalog
    {
        // Mods' buffs, handed over before content loads (R2API's ContentAddition).
        public static readonly List<BuffDef> modBuffDefs = new List<BuffDef>();
        private static BuffDef[] defs = new BuffDef[0];
        public static int buffCount => defs.Length;
        public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;

        internal static void Init()
        {
            // Only nine vanilla buffs exist here, far fewer than in the game, so buff indices
            // differ from the game's.
            defs = RoR2Content.Buffs.all.Concat(modBuffDefs).ToArray();
            for (int i = 0; i < defs.Length; i++) defs[i].buffIndex = (BuffIndex)i;
        }
    }

    public struct PickupIndex
    {
        public readonly int value;
        public PickupIndex(int value) => this.value = value;
        public static readonly PickupIndex none = new PickupIndex(-1);
        public bool isValid => value >= 0 && value < PickupCatalog.pickupCount;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override bool Equals(object o) => o is PickupIndex p && p.value == value;
        public override int GetHashCode() => value;
    }

    public class PickupDef
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public UniquePickup(PickupIndex pickupIndex) => this.pickupIndex = pickupIndex;
    }

    // One pickup a item, then one a equipment, in catalog order.
    public static class PickupCatalog
    {
        private static PickupDef[] defs = new PickupDef[0];
        public static int pickupCount => defs.Length;
        public static PickupDef GetPickupDef(PickupIndex index) => index.isValid ? defs[index.value] : null;
        /// <summary>
        /// An item's pickup index is its item index, and an equipment's is item count plus its
        /// index: 20 items put equipment 1 at 21. The game's catalog also holds other pickup kinds,
        /// so its indices do not follow this.
        /// </summary>
        public static PickupIndex FindPickupIndex(ItemIndex index) => index >= 0 && (int)index < ItemCatalog.itemCount ? new PickupIndex((int)index) : PickupIndex.none;
        public static PickupIndex FindPickupIndex(EquipmentIndex index) =>
            index >= 0 && (int)index < EquipmentCatalog.equipmentCount ? new PickupIndex(ItemCatalog.itemCount + (int)index) : PickupIndex.none;

        internal static void Init()
        {
            defs = Enumerable.Range(0, ItemCatalog.itemCount).Select(i => new PickupDef { itemIndex = (ItemIndex)i })
                .Concat(Enumerable.Range(0, EquipmentCatalog.equipmentCount).Select(i => new PickupDef { equipmentIndex = (EquipmentIndex)i })).ToArray();
        }
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Slow50 = Make("bdSlow50", true);
            public static readonly BuffDef Slow80 = Make("bdSlow80", true);
            public static readonly BuffDef DeathMark = Make("bdDeathMark", true);
            public static readonly BuffDef Cloak = Make("bdCloak", false);
            public static readonly BuffDef CloakSpeed = Make("bdCloakSpeed", false);
            public static readonly BuffDef FullCrit = Make("bdFullCrit", false);
            public static readonly BuffDef Immune = Make("bdImmune", false);
            public static readonly BuffDef ArmorBoost = Make("bdArmorBoost", false);
            public static readonly BuffDef AttackSpeedOnCrit = Make("bdAttackSpeedOnCrit", false, true);
            internal static readonly BuffDef[] all = { Slow50, Slow80, DeathMark, Cloak, CloakSpeed, FullCrit, Immune, ArmorBoost, AttackSpeedOnCrit };

            private static BuffDef Make(string name, bool debuff, bool stack = false)
            {
                var def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name;
                def.isDebuff = debuff;
                def.canStack = stack;
                def.iconSprite = Sprite.Create(new Texture2D(128, 128), new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
                return def;
            }
        }
    }

    public static class Language
    {
        public static event Action<List<string>> collectLanguageRootFolders;
        public static string currentLanguageName = "en";
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string GetString(string token) => strings.TryGetValue(token, out var s) ? s : token;

        // Each root folder holds a folder a language, and in it JSON files of the form {"strings": {token: text}}.
        internal static void Load()
        {
            var roots = new List<string>();
            collectLanguageRootFolders?.Invoke(roots);
            foreach (var root in roots)
            {
                string folder = Path.Combine(root, currentLanguageName);
                if (!Directory.Exists(folder)) continue;
                foreach (var file in Directory.GetFiles(folder, "*.json"))
                    if (JObject.Parse(File.ReadAllText(file))["strings"] is JObject table)
                        foreach (var pair in table) strings[pair.Key] = (string)pair.Value;
            }
        }
    }

    public static class RoR2Application
    {
        public static event Action onLoad;
        // Stand-in for the content packs mods hand the game's ContentManager: raised before the catalogs are built.
        public static event Action onLoadContent;

        // Stand-in only: the game's load at start-up, languages, mods' content, the catalogs, then onLoad.
        public static void Load()
        {
            Language.Load();
            onLoadContent?.Invoke();
            ItemCatalog.Init();
            EquipmentCatalog.Init();
            BuffCatalog.Init();
            PickupCatalog.Init();
            onLoad?.Invoke();
        }
    }

    public class Stage : MonoBehaviour
    {
        /// <summary>
        /// Neither event is ever raised in this stub, while the game raises them as a stage starts.
        /// </summary>
        public static event Action<Stage> onServerStageBegin;
        public static event Action<Stage> onStageStartGlobal;
    }
}
