using System;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SandsweptQuality.Effects
{
    internal static class CrownsDiamond
    {
        // the vanilla out-of-danger delay in seconds
        private const float VanillaDelay = 7f;

        // the field on body that tracks how long we've been out of combat
        private static FieldInfo _outOfDangerStopwatch;

        public static void Init()
        {
            // resolve and validate the internal private field
            _outOfDangerStopwatch = typeof(CharacterBody).GetField("outOfDangerStopwatch", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (_outOfDangerStopwatch == null)
                Plugin.Log.LogWarning("Crown's Diamond: CharacterBody.outOfDangerStopwatch not found; the sooner out-of-danger part is off.");

            // attach time behaviors when the inventory changes
            CharacterBody.onBodyInventoryChangedGlobal += body =>
            {
                try
                {
                    // This runs only on the server, and if the field is missing the behavior is
                    // never attached.
                    if (!NetworkServer.active || !body || _outOfDangerStopwatch == null || !Content.CrownsDiamond.Active)
                        return;

                    // used to manage scaling stack logic
                    body.AddItemBehavior<CrownsDiamondQualityBehavior>(Content.CrownsDiamond.Counts(body).TotalQualityCount);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Crown's Diamond: " + e);
                }
            };
        }

        // find the attacker's damage multiplier factoring in barrier state
        public static float DamageMultiplier(CharacterBody attacker)
        {
            // attacker must not be null, and the bonus applies only while it holds barrier above
            // zero.
            if (!Content.CrownsDiamond.Active || !attacker.healthComponent || attacker.healthComponent.barrier <= 0f)
                return 1f;

            var counts = Content.CrownsDiamond.Counts(attacker);
            if (counts.TotalQualityCount <= 0)
                return 1f;

            // Example: a sum of 0.2 gives a 1.2x multiplier.
            return 1f + Q.SumCapped(counts, 0.05f, 0.1f, 0.2f, 0.35f, 1f);
        }

        // uses item behavior as a custom fixed update timer
        internal sealed class CrownsDiamondQualityBehavior : CharacterBody.ItemBehavior
        {
            private void FixedUpdate()
            {
                try
                {
                    // make sure this body is synced and has our preconditions
                    if (!NetworkServer.active || !body || stack <= 0 || CrownsDiamond._outOfDangerStopwatch == null)
                        return;

                    var counts = Content.CrownsDiamond.Counts(body);
                    var advance = Q.SumCapped(counts, 1f, 2f, 3.5f, 5f, 6f);

                    // fast forward the time spent vulnerable
                    var elapsed = (float)CrownsDiamond._outOfDangerStopwatch.GetValue(body);
                    // Only values in [7 - advance, 7) are pushed to 7. With an advance of 3.5 the
                    // stopwatch jumps from 3.5 s to 7 s, and at or past 7 it is left alone.
                    if (elapsed < VanillaDelay && elapsed >= VanillaDelay - advance)
                        CrownsDiamond._outOfDangerStopwatch.SetValue(body, VanillaDelay);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Crown's Diamond (behavior): " + e);
                    // Disabling stops the same error from being logged on every physics tick.
                    enabled = false;
                }
            }
        }
    }
}
