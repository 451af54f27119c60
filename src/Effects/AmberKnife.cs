using System;
using RoR2;
using UnityEngine;

namespace SandsweptQuality.Effects
{
    /// <summary>
    /// Only an already-encased victim refunds barrier, and this check runs before the roll below,
    /// so the hit that encases gives none.
    /// </summary>
    internal static class AmberKnife
    {
        public static void Init()
        {
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
        }

        // runs on the server whenever damage is dealt
        private static void OnServerDamageDealt(DamageReport report)
        {
            try
            {
                // bail out fast if the item is off or there’s nothing to do
                if (!Content.AmberKnife.Active || report?.attackerBody == null || !report.victimBody)
                    return;

                // quick out if the attacker has no quality copies of the item
                var counts = Content.AmberKnife.Counts(report.attackerBody);
                if (counts.TotalQualityCount <= 0)
                    return;

                // if the victim is already encased in amber, refund some damage as a barrier
                if (report.victimBody.HasBuff(Buffs.AmberEncased) && report.attackerBody.healthComponent)
                {
                    float barrierPct = Q.SumCapped(counts, 0.01f, 0.02f, 0.04f, 0.08f, 0.25f);
                    // barrierPct is a fraction of the damage dealt, so 0.04 of a 500 damage hit
                    // adds 20 barrier.
                    float barrier = report.damageDealt * barrierPct;
                    if (barrier > 0)
                        report.attackerBody.healthComponent.AddBarrier(barrier);
                }

                // roll a chance to encase the victim in amber
                var coefficient = report.damageInfo?.procCoefficient ?? 0f;
                // The base 12% scales with proc coefficient, so a hit with a 0.5 coefficient rolls
                // at 6%; passing the attacker's master lets its luck count.
                if (coefficient > 0 && report.victim && report.victim.alive && Util.CheckRoll(12f * coefficient, report.attackerMaster))
                {
                    int slow = Mathf.RoundToInt(Q.SumCapped(counts, 30f, 45f, 65f, 90f, 90f));
                    float duration = Q.ByHighest(counts, 2f, 2.5f, 3f, 4f);
                    Buffs.ApplyMagnitude(report.victimBody, Buffs.AmberEncased, slow, duration);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Amber Knife: " + e);
            }
        }
    }
}
