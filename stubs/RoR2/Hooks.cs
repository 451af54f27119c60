// Stand-in for the On.* hook classes that MonoMod generates from the game: each event adds a hook that gets the chain before it as orig.
using System.Collections.Generic;
using UnityEngine;
using Self = global::RoR2;

namespace On.RoR2
{
    /// <summary>
    /// Keeps each event's hooks in a list and builds the call chain anew on every call of the
    /// stub's matching method. It wraps the original so the last-added hook runs outermost, as with
    /// MonoMod's On hooks.
    /// </summary>
    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(Self.HealthComponent self, Self.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, Self.HealthComponent self, Self.DamageInfo damageInfo);
        private static readonly List<hook_TakeDamage> takeDamage = new List<hook_TakeDamage>();
        public static event hook_TakeDamage TakeDamage { add => takeDamage.Add(value); remove => takeDamage.Remove(value); }

        internal static orig_TakeDamage TakeDamageChain(orig_TakeDamage orig)
        {
            // With hooks A then B added, the loop makes B wrap A, which wraps the original: a call
            // runs B, whose orig runs A, whose orig runs the stub's body. Copying orig into inner
            // lets each lambda keep its own link rather than the final one.
            foreach (var hook in takeDamage) { var inner = orig; orig = (s, d) => hook(inner, s, d); }
            return orig;
        }

        public delegate float orig_Heal(Self.HealthComponent self, float amount, Self.ProcChainMask procChainMask, bool nonRegen);
        public delegate float hook_Heal(orig_Heal orig, Self.HealthComponent self, float amount, Self.ProcChainMask procChainMask, bool nonRegen);
        private static readonly List<hook_Heal> heal = new List<hook_Heal>();
        public static event hook_Heal Heal { add => heal.Add(value); remove => heal.Remove(value); }

        internal static orig_Heal HealChain(orig_Heal orig)
        {
            foreach (var hook in heal) { var inner = orig; orig = (s, a, p, n) => hook(inner, s, a, p, n); }
            return orig;
        }
    }

    public static class BlastAttack
    {
        public delegate Self.BlastAttack.Result orig_Fire(Self.BlastAttack self);
        public delegate Self.BlastAttack.Result hook_Fire(orig_Fire orig, Self.BlastAttack self);
        private static readonly List<hook_Fire> fire = new List<hook_Fire>();
        public static event hook_Fire Fire { add => fire.Add(value); remove => fire.Remove(value); }

        internal static orig_Fire FireChain(orig_Fire orig)
        {
            foreach (var hook in fire) { var inner = orig; orig = s => hook(inner, s); }
            return orig;
        }
    }

    public static class DotController
    {
        public delegate void orig_InflictDot_refInflictDotInfo(ref Self.InflictDotInfo info);
        public delegate void hook_InflictDot_refInflictDotInfo(orig_InflictDot_refInflictDotInfo orig, ref Self.InflictDotInfo info);
        private static readonly List<hook_InflictDot_refInflictDotInfo> inflictDot = new List<hook_InflictDot_refInflictDotInfo>();
        public static event hook_InflictDot_refInflictDotInfo InflictDot_refInflictDotInfo { add => inflictDot.Add(value); remove => inflictDot.Remove(value); }

        internal static orig_InflictDot_refInflictDotInfo InflictDotChain(orig_InflictDot_refInflictDotInfo orig)
        {
            foreach (var hook in inflictDot) { var inner = orig; orig = (ref Self.InflictDotInfo i) => hook(inner, ref i); }
            return orig;
        }
    }

    public static class CharacterBody
    {
        public delegate void orig_AddTimedBuff_BuffDef_float(Self.CharacterBody self, Self.BuffDef buffDef, float duration);
        public delegate void hook_AddTimedBuff_BuffDef_float(orig_AddTimedBuff_BuffDef_float orig, Self.CharacterBody self, Self.BuffDef buffDef, float duration);
        private static readonly List<hook_AddTimedBuff_BuffDef_float> addTimedBuff = new List<hook_AddTimedBuff_BuffDef_float>();
        public static event hook_AddTimedBuff_BuffDef_float AddTimedBuff_BuffDef_float { add => addTimedBuff.Add(value); remove => addTimedBuff.Remove(value); }

        internal static orig_AddTimedBuff_BuffDef_float AddTimedBuffChain(orig_AddTimedBuff_BuffDef_float orig)
        {
            foreach (var hook in addTimedBuff) { var inner = orig; orig = (s, b, d) => hook(inner, s, b, d); }
            return orig;
        }

        public delegate void orig_RecalculateStats(Self.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, Self.CharacterBody self);
        private static readonly List<hook_RecalculateStats> recalculateStats = new List<hook_RecalculateStats>();
        public static event hook_RecalculateStats RecalculateStats { add => recalculateStats.Add(value); remove => recalculateStats.Remove(value); }

        internal static orig_RecalculateStats RecalculateStatsChain(orig_RecalculateStats orig)
        {
            foreach (var hook in recalculateStats) { var inner = orig; orig = s => hook(inner, s); }
            return orig;
        }
    }

    public static class PickupDropletController
    {
        public delegate void orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3(Self.GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity);
        public delegate void hook_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3(orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 orig, Self.GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity);
        private static readonly List<hook_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3> createPickupDroplet = new List<hook_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3>();
        public static event hook_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 { add => createPickupDroplet.Add(value); remove => createPickupDroplet.Remove(value); }

        internal static orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 CreatePickupDropletChain(orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 orig)
        {
            foreach (var hook in createPickupDroplet) { var inner = orig; orig = (i, p, v) => hook(inner, i, p, v); }
            return orig;
        }
    }
}

namespace On.EntityStates
{
    public static class GenericCharacterMain
    {
        public delegate void orig_ProcessJump_bool(global::EntityStates.GenericCharacterMain self, bool ignoreRequirements);
        public delegate void hook_ProcessJump_bool(orig_ProcessJump_bool orig, global::EntityStates.GenericCharacterMain self, bool ignoreRequirements);
        private static readonly List<hook_ProcessJump_bool> processJump = new List<hook_ProcessJump_bool>();
        public static event hook_ProcessJump_bool ProcessJump_bool { add => processJump.Add(value); remove => processJump.Remove(value); }

        internal static orig_ProcessJump_bool ProcessJumpChain(orig_ProcessJump_bool orig)
        {
            foreach (var hook in processJump) { var inner = orig; orig = (s, i) => hook(inner, s, i); }
            return orig;
        }
    }
}
