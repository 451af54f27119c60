/*
 * reads the freeze chance and length from Sandswept's Glacial Plasma through reflection, falling
 * back to 6% and 3 s if they can't be read. DamageMultiplier raises damage against frozen victims,
 * and the server damage hook tops up the freeze chance on stunned or shocked victims so quality
 * copies raise the total chance above Sandswept's own.
 */
using System;
using RoR2;
using UnityEngine;

namespace SandsweptQuality.Effects
{
    internal static class GlacialPlasma
    {
        // current chance to freeze and freeze length
        private static float _baseChance = 6f;
        private static float _freezeDuration = 3f;

        // setup reading vanilla item values for accurate extra multipliers
        public static void Init()
        {
            try
            {
                // if the Sandswept assembly or type can't be found this is null, the ?. chains
                // give null and the defaults stay.
                var type = Type.GetType("Sandswept.Items.Reds.GlacialPlasma, Sandswept");
                object chance = type?.GetField("stunToFreezeChance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
                object length = type?.GetField("stunToFreezeDuration", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);

                // reads the fields again once the game has loaded, so values set after Init are
                // picked up and override the ones read now.
                RoR2Application.onLoad += () =>
                {
                    try
                    {
                        object now = type?.GetField("stunToFreezeChance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
                        object nowDuration = type?.GetField("stunToFreezeDuration", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
                        if (now is float f1)
                            _baseChance = f1;
                        // the duration only counts if positive, while any chance is kept here and
                        // clamped to 0..1 at use.
                        if (nowDuration is float f2 && f2 > 0f)
                            _freezeDuration = f2;
                    }
                    catch { }
                };

                if (chance is float f)
                    _baseChance = f;
                if (length is float l && l > 0f)
                    _freezeDuration = l;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Glacial Plasma: could not read Sandswept's freeze settings, using 6% / 3 s: " + e.Message);
            }

            // this sits outside the try, so the hook is added even when reflection failed.
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
        }

        // multiplies damage of attacking bodies based on quality counts and frozen status
        public static float DamageMultiplier(CharacterBody attacker, HealthComponent victim)
        {
            if (!Content.GlacialPlasma.Active || !victim || !victim.isInFrozenState)
                return 1f;

            var counts = Content.GlacialPlasma.Counts(attacker);
            if (counts.TotalQualityCount <= 0)
                return 1f;

            return 1f + Q.SumCapped(counts, 0.2f, 0.4f, 0.8f, 1.5f, 3f);
        }

        // handles applying extra freezes when base chance fails
        private static void OnServerDamageDealt(DamageReport report)
        {
            try
            {
                if (!Content.GlacialPlasma.Active || report?.attackerBody == null || !report.victimBody || !report.victim || !report.victim.alive)
                    return;

                var counts = Content.GlacialPlasma.Counts(report.attackerBody);
                if (counts.TotalQualityCount <= 0)
                    return;

                // only bodies with SetStateOnHurt and a target state machine can be frozen.
                if (!report.victimBody.TryGetComponent<SetStateOnHurt>(out var setState) || !setState.targetStateMachine)
                    return;

                var state = setState.targetStateMachine.state;
                if (!(state is EntityStates.StunState) && !(state is EntityStates.ShockState))
                    return;

                // total chance of freezing
                float total = Q.SumCapped(counts, 10f, 15f, 25f, 40f, 75f) / 100f;
                float baseChance = Mathf.Clamp01(_baseChance / 100f);
                // no extra roll when the base chance already covers the total. With a total of
                // 0.25 and a base of 0.06, the roll is (0.25 - 0.06) / 0.94 ≈ 20.2%, so a separate
                // base roll plus this one reach 0.06 + 0.94 × 0.202 ≈ 0.25 overall.
                if (total <= baseChance)
                    return;

                // rolls the remaining percentage to initiate the freeze
                if (Util.CheckRoll((total - baseChance) / (1f - baseChance) * 100f, report.attackerMaster))
                    setState.SetFrozen(_freezeDuration);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Glacial Plasma: " + e);
            }
        }
    }
}
