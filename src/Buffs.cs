/*
 * Creates this mod's buff definitions and turns their stack counts into stat changes. Register is
 * called once from the plugin's Awake. It builds each BuffDef through Make, which adds the def to
 * game content and to OwnBuffs. It borrows vanilla icons once the game has loaded and subscribes
 * OnGetStatCoefficients to RecalculateStatsAPI. ApplyMagnitude, on the server only, gives a body
 * one MagnitudeBuffTracker. The tracker holds each buff at a fixed stack count until its expiry
 * time, then clears it in FixedUpdate.
 */
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;

namespace SandsweptQuality
{
    internal static class Buffs
    {
        public static BuffDef AmberEncased;
        public static BuffDef TimeSlowed;
        public static BuffDef Irradiated;
        public static BuffDef TimepieceRush;
        public static BuffDef PlutoniumRecharge;
        public static BuffDef FeatherFury;

        // Buffs we own.
        public static readonly HashSet<BuffDef> OwnBuffs = new HashSet<BuffDef>();

        public static void Register()
        {
            // Amber, time-slow and irradiation are stacking debuffs, while the rush and fury buffs
            // stack as positive buffs. Plutonium recharge is the only non-stacking cooldown buff.
            AmberEncased = Make("bdSandsweptQualityAmberEncased", new Color32(255, 170, 40, 255), true, true);
            TimeSlowed = Make("bdSandsweptQualityTimeSlowed", new Color32(102, 195, 255, 255), true, true);
            Irradiated = Make("bdSandsweptQualityIrradiated", new Color32(175, 255, 30, 255), true, true);
            TimepieceRush = Make("bdSandsweptQualityTimepieceRush", new Color32(120, 220, 255, 255), false, true);
            FeatherFury = Make("bdSandsweptQualityFeatherFury", new Color32(255, 140, 200, 255), false, true);
            PlutoniumRecharge = Make("bdSandsweptQualityPlutoniumRecharge", new Color32(110, 120, 110, 255), false, false, true);

            // Icons are assigned in onLoad, after content loading, so the vanilla buff defs they
            // are copied from exist. A failure only logs a warning and leaves the buffs without
            // icons.
            RoR2Application.onLoad += () =>
            {
                try
                {
                    AmberEncased.iconSprite = RoR2Content.Buffs.Slow80?.iconSprite;
                    TimeSlowed.iconSprite = RoR2Content.Buffs.Slow50?.iconSprite;
                    Irradiated.iconSprite = RoR2Content.Buffs.DeathMark?.iconSprite;
                    TimepieceRush.iconSprite = RoR2Content.Buffs.CloakSpeed?.iconSprite;
                    FeatherFury.iconSprite = RoR2Content.Buffs.FullCrit?.iconSprite;
                    PlutoniumRecharge.iconSprite = RoR2Content.Buffs.Immune?.iconSprite;
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("Could not assign buff icons: " + e.Message);
                }
            };

            RecalculateStatsAPI.GetStatCoefficients += OnGetStatCoefficients;
        }

        private static BuffDef Make(string name, Color color, bool debuff, bool stack, bool cooldown = false)
        {
            // Each def is added to content and to OwnBuffs, so OwnBuffs holds exactly the six defs
            // built in Register.
            var def = ScriptableObject.CreateInstance<BuffDef>();
            def.name = name;
            def.buffColor = color;
            def.isDebuff = debuff;
            def.canStack = stack;
            def.isCooldown = cooldown;
            def.isHidden = false;
            ContentAddition.AddBuffDef(def);
            OwnBuffs.Add(def);
            return def;
        }

        /// <summary>
        /// Stack counts are read as percentages. For 30 stacks, p = 0.3 and 0.3 / 0.7 ≈ 0.43 is
        /// added to the reduction term. RecalculateStatsAPI divides speed by 1 + 0.43, which leaves
        /// 70%, a 30% slow.
        /// </summary>
        private static void OnGetStatCoefficients(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!body) return;

            int amber = body.GetBuffCount(AmberEncased);
            int slow = body.GetBuffCount(TimeSlowed);
            // Amber and time-slow use the larger of the two counts rather than the sum, so both
            // together never slow more than the stronger one.
            float p = Mathf.Clamp01(Mathf.Max(amber, slow) / 100f);
            if (p > 0)
            {
                // Capping at 0.9 keeps 1 - p from reaching zero at 100 or more stacks, so the slow
                // never exceeds 90%.
                p = Mathf.Min(p, 0.9f);
                args.moveSpeedReductionMultAdd += p / (1f - p);
            }
            if (amber > 0)
            {
                float a = Mathf.Min(amber / 100f, 0.9f);
                args.attackSpeedReductionMultAdd += a / (1f - a);
            }

            int fury = body.GetBuffCount(FeatherFury);
            // Each stack of fury adds 1% damage, and each stack of rush adds 1% move speed.
            if (fury > 0) args.damageMultAdd += fury / 100f;

            int rush = body.GetBuffCount(TimepieceRush);
            if (rush > 0) args.moveSpeedMultAdd += rush / 100f;
        }

        /// <summary>Server side. Gives the buff a fixed strength that lasts duration seconds. While it runs, an
        /// equal or stronger re application takes over and extends the time; a weaker one is ignored.</summary>
        public static void ApplyMagnitude(CharacterBody body, BuffDef buff, int value, float duration)
        {
            // Nonpositive values or durations, missing objects and client calls do nothing.
            if (!NetworkServer.active || !body || !buff || value <= 0 || duration <= 0f) return;
            var t = body.GetComponent<MagnitudeBuffTracker>();
            if (!t) t = body.gameObject.AddComponent<MagnitudeBuffTracker>();
            t.Apply(body, buff, value, duration);
        }
    }

    // Keeps a temporary quality buff at a fixed strength for its whole duration.
    internal sealed class MagnitudeBuffTracker : MonoBehaviour
    {
        /// <summary>
        /// One running application per buff, with its stack count and its expiry measured in
        /// Time.fixedTime.
        /// </summary>
        private struct Slot
        {
            public int Value;
            public float ExpiresAt;
        }

        private readonly Dictionary<BuffIndex, Slot> _slots = new Dictionary<BuffIndex, Slot>();
        /// <summary>
        /// Reused each tick to collect expired keys, since the dictionary can't be changed while it
        /// is enumerated.
        /// </summary>
        private readonly List<BuffIndex> _expired = new List<BuffIndex>();
        private CharacterBody _body;

        public void Apply(CharacterBody body, BuffDef buff, int value, float duration)
        {
            // The body from the latest Apply is the one FixedUpdate clears buffs on.
            _body = body;
            float now = Time.fixedTime;
            var idx = buff.buffIndex;
            if (idx == BuffIndex.None) return;

            // the body can lose the buff without telling us, e.g. when it dies, so forget a slot that
            // still thinks it is running while the real buff is gone
            if (_slots.ContainsKey(idx) && body.GetBuffCount(idx) == 0)
                _slots.Remove(idx);

            // A missing or expired slot is replaced outright. A running slot takes an equal or
            // stronger value and keeps the later of its two expiry times. For example, a slot of
            // 20 ending at 10s, hit at 5s with 30 for 2s, becomes 30 ending at 10s. A weaker value
            // leaves the slot unchanged.
            if (!_slots.TryGetValue(idx, out Slot s) || s.ExpiresAt <= now)
                s = new Slot { Value = value, ExpiresAt = now + duration };
            else if (value >= s.Value)
            {
                s.Value = value;
                s.ExpiresAt = Mathf.Max(s.ExpiresAt, now + duration);
            }
            _slots[idx] = s;
            // The stack count is reasserted even when the slot is unchanged, restoring it if
            // something else altered it.
            if (body.GetBuffCount(idx) != s.Value) body.SetBuffCount(idx, s.Value);
        }

        /// <summary>
        /// Server only: each expired slot is dropped and its buff set to zero stacks.
        /// </summary>
        private void FixedUpdate()
        {
            if (!NetworkServer.active || _slots.Count == 0) return;
            float now = Time.fixedTime;
            foreach (var kv in _slots)
                if (kv.Value.ExpiresAt <= now) _expired.Add(kv.Key);
            foreach (var idx in _expired)
            {
                _slots.Remove(idx);
                if (_body) _body.SetBuffCount(idx, 0);
            }
            _expired.Clear();
        }
    }
}
