/*
 * Describes each supported Sandswept item and equipment as an Entry with a display name, a name
 * token, a phase and a config toggle, and registers the enabled ones with the Quality mod.
 * BindConfig must run first, because RegisterAll reads each Entry's Enabled value. Register
 * subscribes LoadContentAsync to Quality's content loading. There, RegisterAll finds the loaded
 * item and equipment defs by name token and creates one quality group per entry. It stores the
 * group on the Entry, where other code checks it through Active and reads stack counts through
 * Counts.
 */
using ItemQualities;
using ItemQualities.ContentManagement;
using ItemQualities.Utilities.Extensions;
using RoR2;
using UnityEngine;
using BepInEx.Configuration;
using System.Collections;
using System.Collections.Generic;

namespace SandsweptQuality
{
    /// <summary>
    /// Group or EquipmentGroup stays null when the entry is disabled, its def is not found, or
    /// creation throws, and Active is then false.
    /// </summary>
    internal sealed class Entry
    {
        public readonly string Name;
        public readonly string NameToken;
        public readonly bool IsEquipment;
        /// <summary>
        /// Phase is 1 to 3 and indexes the per-phase counters in RegisterAll.
        /// </summary>
        public readonly int Phase;
        public ConfigEntry<bool> Enabled;
        public ItemQualityGroup Group;
        public EquipmentQualityGroup EquipmentGroup;

        public Entry(string name, string nameToken, int phase, bool isEquipment = false)
        {
            Name = name;
            NameToken = nameToken;
            Phase = phase;
            IsEquipment = isEquipment;
        }

        public bool Active => IsEquipment ? (bool)EquipmentGroup : (bool)Group;

        /// <summary>
        /// Only Group is consulted, so equipment entries always get zero counts here. Any exception
        /// from the lookup also yields zero instead of propagating.
        /// </summary>
        public ItemQualityCounts Counts(Inventory inventory)
        {
            if (!Group || !inventory) return ItemQualityCounts.zero;
            try
            {
                return inventory.GetItemCountsEffective(Group);
            }
            catch
            {
                return ItemQualityCounts.zero;
            }
        }

        public ItemQualityCounts Counts(CharacterBody body) =>
            body ? Counts(body.inventory) : ItemQualityCounts.zero;

        public ItemQualityCounts Counts(CharacterMaster master) =>
            master ? Counts(master.inventory) : ItemQualityCounts.zero;
    }

    internal static class Content
    {
        public static readonly Entry AmberKnife = new Entry("Amber Knife", "ITEM_SANDSWEPT_AMBER_KNIFE_NAME", 1);
        public static readonly Entry FracturedTimepiece = new Entry("Fractured Timepiece", "ITEM_SANDSWEPT_FRACTURED_TIMEPIECE_NAME", 1);
        public static readonly Entry TemporalTransistor = new Entry("Temporal Transistor", "ITEM_SANDSWEPT_TEMPORAL_TRANSISTOR_NAME", 1);
        public static readonly Entry CrownsDiamond = new Entry("Crowns Diamond", "ITEM_SANDSWEPT_CROWNS_DIAMOND_NAME", 1);
        public static readonly Entry PocketPlutonium = new Entry("Pocket Plutonium", "ITEM_SANDSWEPT_POCKET_PLUTONIUM_NAME", 1);
        public static readonly Entry UniversalVIPPass = new Entry("Universal VIP Pass", "ITEM_SANDSWEPT_UNIVERSAL_VIP_PASS_NAME", 1);
        public static readonly Entry GlacialPlasma = new Entry("Glacial Plasma", "ITEM_SANDSWEPT_GLACIAL_PLASMA_NAME", 1);
        public static readonly Entry BleedingWitness = new Entry("Bleeding Witness", "ITEM_SANDSWEPT_BLEEDING_WITNESS_NAME", 1);
        public static readonly Entry SmoulderingDocument = new Entry("Smouldering Document", "ITEM_SANDSWEPT_SMOULDERING_DOCUMENT_NAME", 2);
        public static readonly Entry SunFragment = new Entry("Sun Fragment", "ITEM_SANDSWEPT_SUN_FRAGMENT_NAME", 2);
        public static readonly Entry RedSpringWater = new Entry("Red Spring Water", "ITEM_SANDSWEPT_RED_SPRING_WATER_NAME", 2);
        public static readonly Entry DriftingPerception = new Entry("Drifting Perception", "ITEM_SANDSWEPT_DRIFTING_PERCEPTION_NAME", 2);
        public static readonly Entry SacrificialBand = new Entry("Sacrificial Band", "ITEM_SANDSWEPT_SACRIFICIAL_BAND_NAME", 2);
        public static readonly Entry NuclearSalvo = new Entry("Nuclear Salvo", "ITEM_SANDSWEPT_NUCLEAR_SALVO_NAME", 2);
        public static readonly Entry SandSweeper = new Entry("The Sand Sweeper", "EQUIPMENT_SANDSWEPT_THE_SAND_SWEEPER_NAME", 2, true);
        public static readonly Entry FesteringHunger = new Entry("Festering Hunger", "ITEM_SANDSWEPT_FESTERING_HUNGER_NAME", 2);
        public static readonly Entry Millenium = new Entry("Millenium", "ITEM_SANDSWEPT_MILLENIUM_NAME", 3);
        public static readonly Entry PreservedAtoll = new Entry("Preserved Atoll", "ITEM_SANDSWEPT_PRESERVED_ATOLL_NAME", 3);
        public static readonly Entry MakeshiftPlate = new Entry("Makeshift Plate", "ITEM_SANDSWEPT_MAKESHIFT_PLATE_NAME", 3);
        public static readonly Entry CeremonialJar = new Entry("Ceremonial Jar", "ITEM_SANDSWEPT_CEREMONIAL_JAR_NAME", 3);
        public static readonly Entry TornFeather = new Entry("Torn Feather", "ITEM_SANDSWEPT_TORN_FEATHER_NAME", 3);
        public static readonly Entry GalvanicCellShield = new Entry("Galvanic Cell Shield", "EQUIPMENT_SANDSWEPT_GALVANIC_CELL_SHIELD_NAME", 3, true);

        public static readonly Entry[] All = new Entry[]
        {
            AmberKnife, FracturedTimepiece, TemporalTransistor, CrownsDiamond, PocketPlutonium, UniversalVIPPass,
            GlacialPlasma, BleedingWitness, SmoulderingDocument, SunFragment, RedSpringWater, DriftingPerception,
            SacrificialBand, NuclearSalvo, SandSweeper, FesteringHunger, Millenium, PreservedAtoll, MakeshiftPlate,
            CeremonialJar, TornFeather, GalvanicCellShield
        };

        /// <summary>
        /// Not part of All. It is only looked up in the item table at the end of RegisterAll, and
        /// the warning logged when it is absent says that absence is expected.
        /// </summary>
        private const string SelfCheckToken = "ITEM_SANDSWEPT_SELF_CHECK_MISSING_NAME";

        public static void BindConfig(ConfigFile config)
        {
            foreach (var entry in All)
            {
                string section = entry.IsEquipment ? "Equipment" : "Items";
                // Each option defaults to on, keyed by display name under Items or Equipment.
                // Groups are only created during content loading, so a change applies on the next
                // start.
                entry.Enabled = config.Bind(section, entry.Name, true,
                    $"Give {entry.Name} quality tiers and their extra mechanic. Takes effect on the next game start.");
            }
        }

        public static void Register()
        {
            QualityContentManager.LoadContentAsync += LoadContentAsync;
        }

        /// <summary>
        /// The work is synchronous and finishes on the first step of the enumerator. Progress is
        /// reported as complete even after a failure, so loading is never left waiting.
        /// </summary>
        private static IEnumerator LoadContentAsync(QualityContentLoadArgs args)
        {
            try
            {
                RegisterAll(args);
            }
            catch (System.Exception ex)
            {
                // a failure here must never take down the rest of the mod, so any found items stay without quality
                Plugin.Log.LogError("Quality registration failed; Sandswept items stay without quality: " + ex);
            }
            // The null-conditional skips reporting when Quality supplies no progress receiver.
            args.ProgressReceiver?.Report(1f);
            yield break;
        }

        private static void RegisterAll(QualityContentLoadArgs args)
        {
            // in RoR2 an item def and an equipment def are separate classes, so each list needs its own lookup
            var items = new Dictionary<string, ItemDef>();
            // FindObjectsOfTypeAll returns every loaded def. Defs with an empty token are skipped,
            // and the first def seen for a token wins, so later duplicates are ignored.
            foreach (var def in Resources.FindObjectsOfTypeAll<ItemDef>())
            {
                if (!def || string.IsNullOrEmpty(def.nameToken)) continue;
                if (!items.ContainsKey(def.nameToken)) items[def.nameToken] = def;
            }

            var equipments = new Dictionary<string, EquipmentDef>();
            foreach (var def in Resources.FindObjectsOfTypeAll<EquipmentDef>())
            {
                if (!def || string.IsNullOrEmpty(def.nameToken)) continue;
                if (!equipments.ContainsKey(def.nameToken)) equipments[def.nameToken] = def;
            }

            // Sized 4 so Phase 1 to 3 can index directly, with index 0 unused.
            var itemsPerPhase = new int[4];
            var equipmentPerPhase = new int[4];
            foreach (var e in All)
            {
                // Disabled entries are left without a group, so Active is false for them.
                if (!e.Enabled.Value)
                {
                    Plugin.Log.LogInfo(e.Name + ": disabled in config, no quality group registered.");
                    continue;
                }

                // Each entry has its own try, so one bad def is logged and skipped without
                // stopping the rest. The continue statements inside it skip to the next entry.
                try
                {
                    if (e.IsEquipment)
                    {
                        if (!equipments.TryGetValue(e.NameToken, out var equipmentDef))
                        {
                            Plugin.Log.LogWarning("Sandswept equipment '" + e.Name + "' (" + e.NameToken + ") not found; skipped.");
                            continue;
                        }
                        // The counters rise only after the group was created, so they count
                        // successful registrations.
                        e.EquipmentGroup = args.CreateEquipmentQualityGroup(equipmentDef);
                        equipmentPerPhase[e.Phase]++;
                    }
                    else
                    {
                        if (!items.TryGetValue(e.NameToken, out var itemDef))
                        {
                            Plugin.Log.LogWarning("Sandswept item '" + e.Name + "' (" + e.NameToken + ") not found; skipped.");
                            continue;
                        }
                        e.Group = args.CreateItemQualityGroup(itemDef);
                        itemsPerPhase[e.Phase]++;
                    }
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogError($"Failed to register {e.Name} with Quality; skipped: {ex}");
                }
            }

            if (!items.ContainsKey(SelfCheckToken))
                Plugin.Log.LogWarning("Self-check: Sandswept item '" + SelfCheckToken + "' not found; skipped (expected, the other items are unaffected).");

            Plugin.Log.LogInfo($"Registered {itemsPerPhase[1]} Sandswept items with Quality (phase 1).");
            Plugin.Log.LogInfo($"Registered {itemsPerPhase[2]} Sandswept items and {equipmentPerPhase[2]} equipment with Quality (phase 2).");
            Plugin.Log.LogInfo($"Registered {itemsPerPhase[3]} Sandswept items and {equipmentPerPhase[3]} equipment with Quality (phase 3).");
            // Only phases 1 to 3 are summed, matching the phases entries use.
            int itemTotal = itemsPerPhase[1] + itemsPerPhase[2] + itemsPerPhase[3];
            int equipmentTotal = equipmentPerPhase[1] + equipmentPerPhase[2] + equipmentPerPhase[3];
            Plugin.Log.LogInfo($"Registered {itemTotal + equipmentTotal} Sandswept entries with Quality in total ({itemTotal} items, {equipmentTotal} equipment).");
        }
    }
}
