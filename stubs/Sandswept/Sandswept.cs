// Stand-in for the Sandswept mod: its 20 items and 2 equipment by name token, and the members SandsweptQuality reads from it by reflection.
using BepInEx;
using R2API;
using RoR2;
using RoR2.Orbs;
using UnityEngine;

namespace Sandswept
{
    /// <summary>
    /// Awake creates the item and equipment defs without registering them, relying on ItemCatalog
    /// finding live instances, and hands its two cooldown buffs to ContentAddition. It must
    /// therefore run before RoR2Application.Load builds the catalogs.
    /// </summary>
    [BepInPlugin("com.TeamSandswept.Sandswept", "Sandswept", "1.0.0")]
    public class SandsweptPlugin : BaseUnityPlugin
    {
        private static readonly string[] ItemNames =
        {
            "AMBER_KNIFE", "FRACTURED_TIMEPIECE", "TEMPORAL_TRANSISTOR", "CROWNS_DIAMOND", "POCKET_PLUTONIUM", "UNIVERSAL_VIP_PASS",
            "GLACIAL_PLASMA", "BLEEDING_WITNESS", "SMOULDERING_DOCUMENT", "SUN_FRAGMENT", "RED_SPRING_WATER", "DRIFTING_PERCEPTION",
            "SACRIFICIAL_BAND", "NUCLEAR_SALVO", "FESTERING_HUNGER", "MILLENIUM", "PRESERVED_ATOLL", "MAKESHIFT_PLATE",
            "CEREMONIAL_JAR", "TORN_FEATHER"
        };
        private static readonly string[] EquipmentNames = { "THE_SAND_SWEEPER", "GALVANIC_CELL_SHIELD" };

        private void Awake()
        {
            foreach (var item in ItemNames)
            {
                var def = ScriptableObject.CreateInstance<ItemDef>();
                def.name = item;
                def.nameToken = "ITEM_SANDSWEPT_" + item + "_NAME";
            }
            foreach (var equipment in EquipmentNames)
            {
                var def = ScriptableObject.CreateInstance<EquipmentDef>();
                def.name = equipment;
                def.nameToken = "EQUIPMENT_SANDSWEPT_" + equipment + "_NAME";
                def.cooldown = 45f;
            }
            Items.Greens.SacrificialBand.cooldownBuff = CooldownBuff("bdSacrificialBandCooldown");
            Items.VoidGreens.PreservedAtoll.cooldownBuff = CooldownBuff("bdPreservedAtollCooldown");
            // Taking the count before the add makes decayIndex the new def's position: 3 existing
            // defs give index 3.
            DoTs.Decay.decayIndex = (DotController.DotIndex)DotController.dotDefs.Count;
            DotController.dotDefs.Add(new DotController.DotDef { interval = 0.5f, damageCoefficient = 0.5f, damageColorIndex = DamageColorIndex.Item });
        }

        private static BuffDef CooldownBuff(string name)
        {
            var def = ScriptableObject.CreateInstance<BuffDef>();
            def.name = name;
            def.isCooldown = true;
            def.isDebuff = true;
            ContentAddition.AddBuffDef(def);
            return def;
        }
    }
}

namespace Sandswept.DoTs
{
    public static class Decay
    {
        public static DotController.DotIndex decayIndex = DotController.DotIndex.None;
    }
}

namespace Sandswept.Items.Greens
{
    public static class SacrificialBand
    {
        public static BuffDef cooldownBuff;
    }

    public static class SunFragment
    {
        public static DamageColorIndex SolarFlareColour = DamageColorIndex.Count;
    }

    public static class MakeshiftPlate
    {
        public class PlatingManager : MonoBehaviour
        {
            public float CurrentPlating, MaxPlating;
        }
    }

    // On arrival it hits its target, then bursts around it: the blast deals four times the attacker's damage and ignites.
    public class NuclearSalvoOrb : GenericDamageOrb
    {
        public override void OnArrival()
        {
            base.OnArrival();
            var body = attacker ? attacker.GetComponent<CharacterBody>() : null;
            if (!body || !target) return;
            new BlastAttack
            {
                attacker = attacker, position = target.transform.position, radius = 6f, baseDamage = body.damage * 4f,
                teamIndex = body.teamComponent.teamIndex, damageColorIndex = damageColorIndex,
                damageType = DamageType.IgniteOnHit, falloffModel = BlastAttack.FalloffModel.None
            }.Fire();
        }
    }
}

namespace Sandswept.Items.VoidGreens
{
    public static class PreservedAtoll
    {
        public static BuffDef cooldownBuff;
    }
}

namespace Sandswept.Items.Reds
{
    public static class GlacialPlasma
    {
        public static float stunToFreezeChance = 5f;
        public static float stunToFreezeDuration = 2f;
    }

    public static class CeremonialJar
    {
        public static DamageColorIndex JarDamageColor = DamageColorIndex.Count + 1;
    }
}
