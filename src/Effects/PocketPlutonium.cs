using RoR2;
using UnityEngine;

namespace SandsweptQuality.Effects
{
    internal static class PocketPlutonium
    {
        // setup function for pocket plutonium
        public static void Init()
        {
            // nothing needed yet
        }

        // gets bodies that get damaged and calculates their damage multiplier
        // factoring in their irradiated status
        public static float DamageTakenMultiplier(CharacterBody victim)
        {
            if (!victim)
                return 1f;

            // Stacks above 150 are capped, so 40 stacks give 1.4x and 200 give 2.5x.
            int stacks = victim.GetBuffCount(Buffs.Irradiated);
            if (stacks <= 0)
                return 1f;

            // returns a damage multiplier from 1x to 2.5x based on the stack count
            return 1f + Mathf.Min(stacks, 150) / 100f;
        }

        // handles the logic for the plutonium explosion and irradiation spread
        public static void AfterDamage(HealthComponent hc)
        {
            // The burst only triggers once shield has dropped to 1 or less.
            if (!Content.PocketPlutonium.Active || !hc || !hc.alive || hc.shield > 1f)
                return;

            CharacterBody body = hc.body;
            if (!body || body.HasBuff(Buffs.PlutoniumRecharge))
                return;

            ItemQualities.ItemQualityCounts counts = Content.PocketPlutonium.Counts(body);
            if (counts.TotalQualityCount <= 0)
                return;

            // keeps them from dying instantly and gives them buffer time
            float duration = Q.SumCapped(counts, 0.5f, 0.75f, 1.25f, 2f, 3f);
            body.AddTimedBuff(RoR2Content.Buffs.Immune, duration);
            // The recharge buff is added alongside immunity and blocks re-entry above, so the
            // burst fires at most once per 20 s.
            body.AddTimedBuff(Buffs.PlutoniumRecharge, 20f);

            // spreads irradiated to every enemy within 20m
            int radiationAmount = Mathf.RoundToInt(Q.SumCapped(counts, 10f, 20f, 40f, 75f, 150f));
            // The radius is a fixed 20 m, and quality scales only the rounded magnitude applied
            // for 4 s.
            Hooks.ForEachEnemyInRadius(body.corePosition, 20f, Hooks.TeamOf(body), enemy =>
                Buffs.ApplyMagnitude(enemy, Buffs.Irradiated, radiationAmount, 4f)
            );
        }
    }
}
