using System;
using RoR2;
using UnityEngine;

namespace SandsweptQuality.Effects
{
    internal static class FracturedTimepiece
    {
        public static void Init()
        {
            // Each body subscribes its own handlers once at start, and the lambdas capture the
            // body so the skill events know who fired.
            CharacterBody.onBodyStartGlobal += body =>
            {
                if (!body)
                    return;
                body.onSkillActivatedServer += skill => OnSkillServer(body, skill);
                body.onSkillActivatedAuthority += skill => OnSkillAuthority(body, skill);
            };
        }

        // checks if this skill is the utility slot
        private static bool IsUtility(CharacterBody body, GenericSkill skill)
        {
            return skill && body.skillLocator && skill == body.skillLocator.utility;
        }

        // server side effect, it grants the rush buff to the user
        private static void OnSkillServer(CharacterBody body, GenericSkill skill)
        {
            try
            {
                // bail if this isn't the utility skill or no quality copies
                if (!Content.FracturedTimepiece.Active || !body || !IsUtility(body, skill))
                    return;

                var counts = Content.FracturedTimepiece.Counts(body);
                if (counts.TotalQualityCount <= 0)
                    return;

                // apply the rush buff scaled by quality
                int strength = Mathf.RoundToInt(Q.SumCapped(counts, 20f, 35f, 60f, 100f, 200f));
                // Strength is a rounded integer magnitude, and the buff lasts a fixed 3 s whatever
                // the quality.
                Buffs.ApplyMagnitude(body, Buffs.TimepieceRush, strength, 3f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Fractured Timepiece (server): " + e);
            }
        }

        // client side effect, it speeds up cooldown recharge
        private static void OnSkillAuthority(CharacterBody body, GenericSkill skill)
        {
            try
            {
                // bail if this isn't the utility skill or no quality copies
                if (!Content.FracturedTimepiece.Active || !body || !IsUtility(body, skill))
                    return;

                var counts = Content.FracturedTimepiece.Counts(body);
                if (counts.TotalQualityCount <= 0)
                    return;

                // skip if the special skill is already full or missing
                var special = body.skillLocator.special;
                // A full special is skipped, so its stopwatch is not pushed while no charge can be
                // gained.
                if (!special || special.stock >= special.maxStock)
                    return;

                // applies the recharge boost, divided by the utility's base stock count
                float speedup = Q.SumCapped(counts, 0.05f, 0.1f, 0.2f, 0.35f, 0.6f);
                int perUse = Mathf.Max(1, skill.skillDef ? skill.skillDef.baseMaxStock : 1);
                // Example: an 8 s final interval, a speedup of 0.2 and a utility with 2 base stock
                // add 0.8 s. perUse is at least 1, so this never divides by zero.
                special.rechargeStopwatch += special.GetFinalRechargeInterval() * speedup / perUse;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Fractured Timepiece (authority): " + e);
            }
        }
    }
}
