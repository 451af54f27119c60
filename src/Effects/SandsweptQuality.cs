/*
 * Server-side hooks that strengthen items and equipment from the Sandswept assembly according to
 * the quality copies their owner holds. Each static class has an Init that subscribes to RoR2
 * global events or installs On-hooks or a MonoMod detour. Several Init methods first read private
 * fields, buff defs, damage colors or DoT indices by reflection and switch their effect off with a
 * logged warning when the lookup fails. The handlers return early unless their Content entry is
 * active, and most also require an active server; each wraps its work in a try/catch that logs and
 * swallows errors, then scales durations, damage, radii, cooldowns, barrier or healing by values
 * drawn from the owner's ItemQualityCounts. BleedingWitness.Spreading is shared state read by the
 * Smouldering Document and Festering Hunger DoT hooks, and ModifyBlast and AfterBlast are entry
 * points that receive a BlastAttack without subscribing to anything themselves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using ItemQualities;
using RoR2;
using RoR2.Orbs;
using MonoMod.RuntimeDetour;
using System.Reflection;

#pragma warning disable

namespace SandsweptQuality.Effects
{
    /// <summary>
    /// Bleeding Witness - when an enemy dies, the damage-over-time stacks a quality owner had on it
    /// spread to enemies nearby. An enemy that carries spread stacks doesn't pass them on again
    /// while those stacks are still running.
    /// </summary>
    internal static class BleedingWitness
    {
        /// <summary>
        /// Search radius in world units around the dying victim's core position.
        /// </summary>
        private const float Radius = 15f;
        /// <summary>
        /// Caps both how many stacks of one DoT type are picked from a victim and how many stacks
        /// of that type one attacker can hold on a single target through spreading.
        /// </summary>
        private const int MaxStacksPerType = 5;
        /// <summary>
        /// Upper clamp on the damage multiplier rebuilt for a spread stack; the lower clamp is
        /// 0.01.
        /// </summary>
        private const float MaxMultiplier = 3f;

        /// <summary>
        /// Reflected members of DotController and its nested DotStack type. All six must resolve; a
        /// single missing one sets _broken and Init returns before registering anything.
        /// </summary>
        private static FieldInfo? _dotStackList;
        private static FieldInfo? _dotIndex;
        private static FieldInfo? _attackerObject;
        private static FieldInfo? _timer;
        private static FieldInfo? _damage;
        private static FieldInfo? _dotDef;
        /// <summary>
        /// Set only by Init on a reflection failure; OnCharacterDeath also checks it first.
        /// </summary>
        private static bool _broken;

        /// <summary>
        /// Maps an enemy that received spread stacks to the fixedTime when its longest spread stack
        /// runs out. If that enemy dies before then, its death does not spread. The map is cleared
        /// at each server stage start and pruned after every handled death.
        /// </summary>
        private static readonly Dictionary<GameObject, float> _spreadRecipients = new Dictionary<GameObject, float>();
        /// <summary>
        /// Reusable buffer for PruneRecipients, because entries can't be removed from a dictionary
        /// while it is being enumerated.
        /// </summary>
        private static readonly List<GameObject> _stale = new List<GameObject>();

        /// <summary>
        /// Set while a spread stack is inflicted. Its strength and timer already hold the burn and
        /// decay bonuses of the original stack, so those hooks leave it as it is.
        /// </summary>
        internal static bool Spreading;

        /// <summary>
        /// Resolves the reflected members, then subscribes the death handler and the stage-start
        /// clear. Nothing is subscribed when a lookup fails.
        /// </summary>
        public static void Init()
        {
            const BindingFlags fieldFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            _dotStackList = typeof(DotController).GetField("dotStackList", fieldFlags);
            // Both visibility flags are passed so the nested type is found whatever its access. If
            // it is absent, the five stack fields stay null and the check below disables the
            // effect.
            Type? stackType = typeof(DotController).GetNestedType("DotStack", BindingFlags.Public | BindingFlags.NonPublic);
            if (stackType != null)
            {
                _dotIndex = stackType.GetField("dotIndex", fieldFlags);
                _attackerObject = stackType.GetField("attackerObject", fieldFlags);
                _timer = stackType.GetField("timer", fieldFlags);
                _damage = stackType.GetField("damage", fieldFlags);
                _dotDef = stackType.GetField("dotDef", fieldFlags);
            }

            if (_dotStackList == null || _dotIndex == null || _attackerObject == null
                || _timer == null || _damage == null || _dotDef == null)
            {
                Plugin.Log.LogWarning("Bleeding Witness: DotController layout changed; the DoT spread is off.");
                _broken = true;
                return;
            }

            GlobalEventManager.onCharacterDeathServer += OnCharacterDeath;
            // Recipients from a previous stage refer to objects of that stage, so the map starts
            // empty on each new stage.
            Stage.onServerStageBegin += _ => _spreadRecipients.Clear();
        }

        /// <summary>
        /// Reads the dead victim's DoT stacks, groups them by attacker and, for each attacker with
        /// quality copies, copies a chosen subset onto nearby enemies as new stacks owned by that
        /// attacker.
        /// </summary>
        private static void OnCharacterDeath(DamageReport report)
        {
            if (_broken || !NetworkServer.active || !Content.BleedingWitness.Active
                || report == null || !report.victimBody)
            {
                return;
            }

            try
            {
                GameObject victim = report.victimBody.gameObject;
                // A victim that was a spread recipient is removed from the map either way. It
                // spreads only if its window has passed: recorded until 12.0 and dying at 11.5
                // returns here, while dying at 12.5 goes on.
                if (_spreadRecipients.TryGetValue(victim, out float spreadUntil))
                {
                    _spreadRecipients.Remove(victim);
                    if (Time.fixedTime < spreadUntil)
                    {
                        return;
                    }
                }

                DotController? dotController = DotController.FindDotController(victim);
                // The stack list is read as a non-generic IList because the DotStack type is only
                // reached by reflection. A victim without a DotController yields null and returns
                // below.
                IList? stacks = dotController ? _dotStackList!.GetValue(dotController) as IList : null;
                if (stacks == null || stacks.Count == 0)
                {
                    return;
                }

                // Stacks are grouped per attacker so that each attacker's own quality counts
                // decide its target count, and each copied stack keeps that attacker as its
                // source.
                Dictionary<GameObject, List<Spread>> byAttacker = new Dictionary<GameObject, List<Spread>>();
                foreach (object stack in stacks)
                {
                    // Stacks whose attacker is unset or destroyed are skipped; Unity's overloaded
                    // bool check treats a destroyed object as false.
                    GameObject? stackAttacker = _attackerObject!.GetValue(stack) as GameObject;
                    if (!stackAttacker)
                    {
                        continue;
                    }

                    // The first stack seen for an attacker creates that attacker's list.
                    if (!byAttacker.TryGetValue(stackAttacker, out List<Spread> spreads))
                    {
                        byAttacker[stackAttacker] = spreads = new List<Spread>();
                    }

                    // A missing DotDef leaves Coefficient at 0, which later keeps the multiplier
                    // at 1.
                    DotController.DotDef? dotDef = _dotDef!.GetValue(stack) as DotController.DotDef;
                    spreads.Add(new Spread
                    {
                        DotIndex = (DotController.DotIndex)_dotIndex!.GetValue(stack),
                        Timer = (float)_timer!.GetValue(stack),
                        Damage = (float)_damage!.GetValue(stack),
                        Coefficient = dotDef != null ? dotDef.damageCoefficient : 0f
                    });
                }

                foreach (KeyValuePair<GameObject, List<Spread>> pair in byAttacker)
                {
                    GameObject attacker = pair.Key;
                    CharacterBody attackerBody = attacker.GetComponent<CharacterBody>();
                    // An attacker whose body has no quality copies contributes nothing, even
                    // though its stacks were collected.
                    ItemQualityCounts counts = Content.BleedingWitness.Counts(attackerBody);
                    if (counts.TotalQualityCount <= 0)
                    {
                        continue;
                    }

                    // The returned value is rounded to a whole number of targets, so 3.6 gives 4
                    // and 2.2 gives 2.
                    int maxTargets = Mathf.RoundToInt(Q.SumCapped(counts, 1f, 2f, 4f, 8f, 16f));
                    // PickStacks sorts this attacker's list in place and returns the subset to
                    // copy; an empty subset skips the area search.
                    List<Spread> chosen = PickStacks(pair.Value);
                    if (chosen.Count == 0)
                    {
                        continue;
                    }

                    // Enemies are searched for relative to the attacker's team around the victim's
                    // position, and the callback runs once per enemy found. maxTargets and the
                    // victim are passed along with it.
                    Hooks.ForEachEnemyInRadius(report.victimBody.corePosition, Radius, Hooks.TeamOf(attackerBody), enemy =>
                    {
                        GameObject target = enemy.gameObject;
                        // Counts the stacks this attacker already has on the target per DoT type,
                        // so repeated nearby deaths can't push a type past MaxStacksPerType. The
                        // count rises as each spread is applied below.
                        Dictionary<DotController.DotIndex, int> held = CountStacksFrom(target, attacker);
                        float longest = 0f;
                        foreach (Spread spread in chosen)
                        {
                            // TryGetValue leaves count at 0 for a type the target doesn't have
                            // yet.
                            held.TryGetValue(spread.DotIndex, out int count);
                            if (count >= MaxStacksPerType)
                            {
                                continue;
                            }
                            held[spread.DotIndex] = count + 1;

                            float multiplier = 1f;
                            // Rebuilds the multiplier from the stored damage. With Damage 60,
                            // Coefficient 0.2 and attacker damage 100 it is 60 / (0.2 * 100) = 3,
                            // and a stored 90 would give 4.5, clamped to 3. Health-based types, a
                            // zero coefficient or zero attacker damage keep 1, which also avoids
                            // dividing by zero.
                            if (!IsHealthBased(spread.DotIndex) && spread.Coefficient > 0f && attackerBody.damage > 0f)
                            {
                                multiplier = Mathf.Clamp(spread.Damage / (spread.Coefficient * attackerBody.damage), 0.01f, MaxMultiplier);
                            }

                            // The longest timer copied to this target decides how long the target
                            // is marked as a recipient.
                            longest = Mathf.Max(longest, spread.Timer);
                            // The copied stack uses the original's remaining time as its full
                            // duration.
                            InflictDotInfo info = new InflictDotInfo
                            {
                                victimObject = target,
                                attackerObject = attacker,
                                dotIndex = spread.DotIndex,
                                duration = spread.Timer,
                                damageMultiplier = multiplier
                            };
                            // Spreading makes the Smouldering Document and Festering Hunger hooks
                            // leave this inflict unchanged. The finally resets the flag even if
                            // InflictDot throws, so later ordinary inflicts still get their
                            // bonuses.
                            Spreading = true;
                            try
                            {
                                DotController.InflictDot(ref info);
                            }
                            finally
                            {
                                Spreading = false;
                            }
                        }

                        // A target that received nothing, because every chosen type was already at
                        // its cap, isn't marked.
                        if (longest > 0f)
                        {
                            float until = Time.fixedTime + longest;
                            // Only a later expiry replaces an existing one, so a target reached by
                            // two spreads keeps the longer window.
                            if (!_spreadRecipients.TryGetValue(target, out float current) || current < until)
                            {
                                _spreadRecipients[target] = until;
                            }
                        }
                    }, maxTargets, victim);
                }

                // Pruning after each death drops destroyed objects and expired windows, which
                // keeps the map small between stage clears.
                PruneRecipients();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Bleeding Witness: " + ex);
            }
        }

        // Poison, Helfire and Percent Burn deal damage by health, so their stacks spread at the base multiplier.
        private static bool IsHealthBased(DotController.DotIndex index)
        {
            return index == DotController.DotIndex.Poison
                || index == DotController.DotIndex.Helfire
                || index == DotController.DotIndex.PercentBurn;
        }

        /// <summary>
        /// Builds a per-type count of the stacks on the victim whose attacker is this exact object,
        /// compared by reference. Returns an empty map when the victim has no DotController or
        /// stack list.
        /// </summary>
        private static Dictionary<DotController.DotIndex, int> CountStacksFrom(GameObject victim, GameObject attacker)
        {
            Dictionary<DotController.DotIndex, int> counts = new Dictionary<DotController.DotIndex, int>();
            DotController? dotController = DotController.FindDotController(victim);
            IList? stacks = dotController ? _dotStackList!.GetValue(dotController) as IList : null;
            if (stacks == null)
            {
                return counts;
            }

            foreach (object stack in stacks)
            {
                if (_attackerObject!.GetValue(stack) == (object)attacker)
                {
                    DotController.DotIndex index = (DotController.DotIndex)_dotIndex!.GetValue(stack);
                    counts.TryGetValue(index, out int count);
                    counts[index] = count + 1;
                }
            }

            return counts;
        }

        /// <summary>
        /// Collects entries that are destroyed or whose window ends at or before now into _stale,
        /// then removes them in a second pass.
        /// </summary>
        private static void PruneRecipients()
        {
            float now = Time.fixedTime;
            foreach (KeyValuePair<GameObject, float> recipient in _spreadRecipients)
            {
                // !recipient.Key catches GameObjects that are destroyed but still held as
                // dictionary keys.
                if (!recipient.Key || recipient.Value <= now)
                {
                    _stale.Add(recipient.Key);
                }
            }

            foreach (GameObject stale in _stale)
            {
                _spreadRecipients.Remove(stale);
            }
            _stale.Clear();
        }

        // Longest-running stacks first, at most MaxStacksPerType of each DoT type.
        private static List<Spread> PickStacks(List<Spread> all)
        {
            List<Spread> chosen = new List<Spread>();
            Dictionary<DotController.DotIndex, int> perType = new Dictionary<DotController.DotIndex, int>();
            // Sorting by Timer, longest first, lets the per-type cap keep the longest-lasting
            // stacks. With Burn timers 4, 3, 3, 2, 1, 1 the first five are kept and the last 1 s
            // stack is dropped.
            all.Sort((a, b) => b.Timer.CompareTo(a.Timer));
            foreach (Spread spread in all)
            {
                // Stacks with 0.1 s or less left are skipped, since they would end almost as soon
                // as they were copied.
                if (spread.Timer <= 0.1f)
                {
                    continue;
                }

                perType.TryGetValue(spread.DotIndex, out int count);
                if (count < MaxStacksPerType)
                {
                    perType[spread.DotIndex] = count + 1;
                    chosen.Add(spread);
                }
            }

            return chosen;
        }

        /// <summary>
        /// Snapshot of one reflected DotStack: its DoT type, remaining time, stored damage and the
        /// damage coefficient from its DotDef.
        /// </summary>
        private struct Spread
        {
            public DotController.DotIndex DotIndex;
            public float Timer;
            public float Damage;
            public float Coefficient;
        }
    }

    /// <summary>
    /// Smouldering Document - burns inflicted by a quality owner last longer and deal
    /// proportionally more total damage.
    /// </summary>
    internal static class SmoulderingDocument
    {
        /// <summary>
        /// Hooks every DotController.InflictDot call and edits the InflictDotInfo before orig runs.
        /// </summary>
        public static void Init()
        {
            On.RoR2.DotController.InflictDot_refInflictDotInfo += InflictDot;
        }

        /// <summary>
        /// Only Burn and StrongerBurn from an attacker with quality copies are changed, and never a
        /// spread stack. A bonus of 0.4 turns a 4 s burn with 100 total damage into 5.6 s and 140.
        /// When totalDamage is unset, only the duration grows.
        /// </summary>
        private static void InflictDot(On.RoR2.DotController.orig_InflictDot_refInflictDotInfo orig, ref InflictDotInfo info)
        {
            try
            {
                if (NetworkServer.active && Content.SmoulderingDocument.Active && info.attackerObject && !BleedingWitness.Spreading
                    && (info.dotIndex == DotController.DotIndex.Burn || info.dotIndex == DotController.DotIndex.StrongerBurn))
                {
                    ItemQualityCounts counts = Content.SmoulderingDocument.Counts(info.attackerObject.GetComponent<CharacterBody>());
                    if (counts.TotalQualityCount > 0)
                    {
                        float multiplier = 1f + Q.SumCapped(counts, 0.10f, 0.20f, 0.40f, 0.75f, 1.50f);
                        info.duration *= multiplier;
                        if (info.totalDamage.HasValue)
                        {
                            info.totalDamage = info.totalDamage.Value * multiplier;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Smouldering Document: " + ex);
            }

            // orig is called after the try/catch, so an error while computing the bonus never
            // stops the DoT itself from applying.
            orig(ref info);
        }
    }

    /// <summary>
    /// Sun Fragment - quality copies widen the solar flare blast radius, capped at 24m.
    /// </summary>
    internal static class SunFragment
    {
        // Sandswept's flare color, read once by reflection; it marks the flare's blast.
        private static DamageColorIndex? _flashColor;

        /// <summary>
        /// Reads the static SolarFlareColour field once. A missing type or field, or a value that
        /// isn't a DamageColorIndex, leaves _flashColor null, and ModifyBlast then returns at once.
        /// </summary>
        public static void Init()
        {
            try
            {
                object? color = Type.GetType("Sandswept.Items.Greens.SunFragment, Sandswept")
                    ?.GetField("SolarFlareColour", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
                if (color is DamageColorIndex flash)
                {
                    _flashColor = flash;
                }
                else
                {
                    Plugin.Log.LogWarning("Sun Fragment: flash color not found in Sandswept; the radius bonus is off.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Sun Fragment: {ex.Message}; the radius bonus is off.");
            }
        }

        /// <summary>
        /// Changes the passed BlastAttack in place. Only a blast in the flare color with zero base
        /// damage and a live attacker qualifies.
        /// </summary>
        public static void ModifyBlast(BlastAttack blast)
        {
            if (_flashColor is null || !Content.SunFragment.Active)
            {
                return;
            }

            if (blast.damageColorIndex != _flashColor.Value || blast.baseDamage != 0f || !blast.attacker)
            {
                return;
            }

            ItemQualityCounts counts = Content.SunFragment.Counts(blast.attacker.GetComponent<CharacterBody>());
            if (counts.TotalQualityCount <= 0)
            {
                return;
            }

            float bonus = Q.SumCapped(counts, 0.10f, 0.20f, 0.50f, 1.00f, 1.00f);
            // A bonus of 0.5 turns a 12 m radius into 18 m, while 20 m would become 30 m and is
            // held at 24 m.
            blast.radius = Mathf.Min(blast.radius * (1f + bonus), 24f);
        }
    }

    /// <summary>
    /// Red Spring Water - healing is amplified for every active buff on the owner (up to 5 buffs),
    /// with the bonus capped at +200%. The buff count is cached briefly per body.
    /// </summary>
    internal static class RedSpringWater
    {
        /// <summary>
        /// No more than five buffs are counted, which also lets CountBuffs stop scanning early.
        /// </summary>
        private const int MaxBuffs = 5;

        /// <summary>
        /// Per-body cache holding the fixedTime of the last count (Key) and the count itself
        /// (Value).
        /// </summary>
        private static readonly Dictionary<CharacterBody, KeyValuePair<float, int>> _cache =
            new Dictionary<CharacterBody, KeyValuePair<float, int>>();

        public static void Init()
        {
            On.RoR2.HealthComponent.Heal += Heal;
            // Bodies from the previous stage are dropped when a stage starts.
            Stage.onStageStartGlobal += _ => _cache.Clear();
        }

        /// <summary>
        /// Raises the heal amount before orig runs. With a per-buff value of 0.1 and 3 buffs the
        /// amount is multiplied by 1.3; with 0.5 per buff and 5 buffs the product 2.5 is held at 2,
        /// which triples the heal.
        /// </summary>
        private static float Heal(On.RoR2.HealthComponent.orig_Heal orig, HealthComponent self, float amount,
            ProcChainMask procChainMask, bool nonRegen)
        {
            try
            {
                // Zero or negative amounts pass through unchanged, as do heals on bodies without
                // quality copies or without any counted buffs.
                if (NetworkServer.active && Content.RedSpringWater.Active && self && self.body && amount > 0f)
                {
                    ItemQualityCounts counts = Content.RedSpringWater.Counts(self.body);
                    if (counts.TotalQualityCount > 0)
                    {
                        int buffs = CountBuffs(self.body);
                        if (buffs > 0)
                        {
                            amount *= 1f + Mathf.Min(Q.Sum(counts, 0.02f, 0.04f, 0.10f, 0.20f) * buffs, 2f);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Red Spring Water: " + ex);
            }

            return orig(self, amount, procChainMask, nonRegen);
        }

        // Counts visible, non-debuff, non-cooldown buffs, skipping this mod's own buffs.
        private static int CountBuffs(CharacterBody body)
        {
            float now = Time.fixedTime;
            // A count less than 0.25 s old is reused, so repeated heals on one body within that
            // window scan the buff catalog only once.
            if (_cache.TryGetValue(body, out KeyValuePair<float, int> cached) && now - cached.Key < 0.25f)
            {
                return cached.Value;
            }

            int count = 0;
            // Walks buff indices from 0 up to the catalog's buffCount and stops as soon as
            // MaxBuffs buffs are found.
            for (BuffIndex index = (BuffIndex)0; (int)index < BuffCatalog.buffCount && count < MaxBuffs; index++)
            {
                BuffDef? buff = BuffCatalog.GetBuffDef(index);
                // Each buff must exist, be neither a debuff, a cooldown nor hidden, must not
                // belong to this mod's own set, and must be on the body.
                if (buff && !buff.isDebuff && !buff.isCooldown && !buff.isHidden && !Buffs.OwnBuffs.Contains(buff)
                    && body.HasBuff(index))
                {
                    count++;
                }
            }

            if (_cache.Count > 256)
            {
                _cache.Clear(); // a handful of live bodies - cleared fully rather than leaking dropped ones
            }
            _cache[body] = new KeyValuePair<float, int>(now, count);
            return count;
        }
    }

    /// <summary>
    /// Drifting Perception - kills while cloaked extend the cloak, up to a per-cloak budget
    /// set by the highest quality tier owned.
    /// </summary>
    internal static class DriftingPerception
    {
        /// <summary>
        /// Per-body component holding the seconds of cloak already added during the current cloak.
        /// AddItemBehavior receives the quality count, so the component exists only while that
        /// count is positive.
        /// </summary>
        internal sealed class DriftingQualityBehavior : CharacterBody.ItemBehavior
        {
            public float extendedThisCloak;

            private void FixedUpdate()
            {
                // Any tick without the cloak buff resets the budget, so each new cloak starts from
                // zero.
                if (body && !body.hasCloakBuff)
                {
                    extendedThisCloak = 0f;
                }
            }
        }

        public static void Init()
        {
            GlobalEventManager.onCharacterDeathServer += OnCharacterDeath;

            // Re-evaluated on every inventory change so the component follows the body's current
            // quality count.
            CharacterBody.onBodyInventoryChangedGlobal += body =>
            {
                try
                {
                    if (NetworkServer.active && body && Content.DriftingPerception.Active)
                    {
                        body.AddItemBehavior<DriftingQualityBehavior>(Content.DriftingPerception.Counts(body).TotalQualityCount);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Drifting Perception: " + ex);
                }
            };
        }

        /// <summary>
        /// Extends the cloak only for kills by a cloaked attacker that has both the component and
        /// quality copies.
        /// </summary>
        private static void OnCharacterDeath(DamageReport report)
        {
            try
            {
                if (!NetworkServer.active || !Content.DriftingPerception.Active
                    || report == null || !report.attackerBody)
                {
                    return;
                }

                CharacterBody attacker = report.attackerBody;
                if (!attacker.hasCloakBuff)
                {
                    return;
                }

                DriftingQualityBehavior? behavior = attacker.GetComponent<DriftingQualityBehavior>();
                ItemQualityCounts counts = Content.DriftingPerception.Counts(attacker);
                if (!behavior || counts.TotalQualityCount <= 0)
                {
                    return;
                }

                float cap = Q.ByHighest(counts, 2f, 4f, 8f, 12f); // seconds per cloak, by highest tier
                // The summed value is trimmed to what remains of the cap. With a sum of 3, a cap
                // of 8 and 6 s already added, only 2 s is granted; once the budget is spent, grant
                // is zero or less and nothing changes.
                float grant = Mathf.Min(Q.Sum(counts, 0.5f, 1f, 2f, 4f), cap - behavior.extendedThisCloak);
                if (grant <= 0f)
                {
                    return;
                }

                // Cloak and CloakSpeed are extended by the same amount, and the budget is then
                // charged the full grant.
                attacker.ExtendTimedBuffIfPresent(RoR2Content.Buffs.Cloak, grant);
                attacker.ExtendTimedBuffIfPresent(RoR2Content.Buffs.CloakSpeed, grant);
                behavior.extendedThisCloak += grant;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Drifting Perception: " + ex);
            }
        }
    }

    /// <summary>
    /// Sacrificial Band - quality copies shorten the recharge cooldown buff, by up to 60%.
    /// The buff def is read from Sandswept by reflection once all content has loaded.
    /// </summary>
    internal static class SacrificialBand
    {
        /// <summary>
        /// Null until the onLoad callback reads it. While it is null, AddTimedBuff lets every buff
        /// through unchanged.
        /// </summary>
        private static BuffDef? _cooldownBuff;

        public static void Init()
        {
            RoR2Application.onLoad += () =>
            {
                try
                {
                    _cooldownBuff = Type.GetType("Sandswept.Items.Greens.SacrificialBand, Sandswept")
                        ?.GetField("cooldownBuff", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as BuffDef;
                    if (!_cooldownBuff)
                    {
                        Plugin.Log.LogWarning("Sacrificial Band: cooldown buff not found in Sandswept; the recharge cut is off.");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"Sacrificial Band: {ex.Message}; the recharge cut is off.");
                }
            };

            // Hooks every AddTimedBuff(BuffDef, float) call, but only the cooldown buff is
            // changed.
            On.RoR2.CharacterBody.AddTimedBuff_BuffDef_float += AddTimedBuff;
        }

        /// <summary>
        /// Compares the incoming BuffDef by reference with the one read at load. A cut of 0.4 turns
        /// a 10 s cooldown buff into 6 s, and the largest listed value, 0.6, leaves 4 s.
        /// </summary>
        private static void AddTimedBuff(On.RoR2.CharacterBody.orig_AddTimedBuff_BuffDef_float orig, CharacterBody self, BuffDef buffDef, float duration)
        {
            try
            {
                if (_cooldownBuff && buffDef == _cooldownBuff && NetworkServer.active && Content.SacrificialBand.Active)
                {
                    ItemQualityCounts counts = Content.SacrificialBand.Counts(self);
                    if (counts.TotalQualityCount > 0)
                    {
                        duration *= 1f - Q.SumCapped(counts, 0.10f, 0.20f, 0.40f, 0.60f, 0.60f);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Sacrificial Band: " + ex);
            }

            orig(self, buffDef, duration);
        }
    }

    /// <summary>
    /// Nuclear Salvo - quality copies raise the salvo orb's damage (+25/+50/+125/+250/+400%),
    /// and the same multiplier is handed to the blast that fires while the orb arrives.
    /// Counts come from the owner of the firing minion, falling back to the minion itself.
    /// </summary>
    internal static class NuclearSalvo
    {
        /// <summary>
        /// Signature of the original OnArrival as seen by the MonoMod Hook; the orb arrives typed
        /// as its Orb base.
        /// </summary>
        private delegate void orig_OnArrival(Orb self);
        /// <summary>
        /// Set only when OnArrival is found and the Hook is built.
        /// </summary>
        private static Hook? _hook;

        // Set while an orb's OnArrival runs and consumed by the first matching blast.
        [ThreadStatic] private static Pending _pending;

        /// <summary>
        /// Finds the orb type's instance OnArrival by name and detours it through the static
        /// OnArrival below. If the method is missing or the Hook throws, the bonus stays off and a
        /// warning is logged.
        /// </summary>
        public static void Init()
        {
            try
            {
                MethodInfo? onArrival = Type.GetType("Sandswept.Items.Greens.NuclearSalvoOrb, Sandswept")
                    ?.GetMethod("OnArrival", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (onArrival == null)
                {
                    Plugin.Log.LogWarning("Nuclear Salvo: NuclearSalvoOrb.OnArrival not found in Sandswept; the damage bonus is off.");
                    return;
                }
                _hook = new Hook(onArrival,
                    typeof(NuclearSalvo).GetMethod(nameof(OnArrival), BindingFlags.Static | BindingFlags.NonPublic));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Nuclear Salvo: {ex.Message}; the damage bonus is off.");
            }
        }

        /// <summary>
        /// Saves the previous pending value and restores it in the finally, so an arrival nested
        /// inside orig can't leave its state behind. _pending is cleared first so that an orb which
        /// doesn't qualify never inherits an older multiplier.
        /// </summary>
        private static void OnArrival(orig_OnArrival orig, Orb self)
        {
            Pending saved = _pending;
            try
            {
                _pending = default;
                if (NetworkServer.active && Content.NuclearSalvo.Active
                    && self is GenericDamageOrb orb && orb.attacker)
                {
                    // The orb's attacker is the firing body, whose master lives on its own object.
                    // Counts come from its owner master when there is one, and from the minion's
                    // own master when the owner has no quality copies.
                    CharacterMaster? master = orb.attacker.TryGetComponent(out CharacterBody firer) ? firer.master : null;
                    CharacterMaster owner = master && master.minionOwnership && master.minionOwnership.ownerMaster
                        ? master.minionOwnership.ownerMaster
                        : master;
                    ItemQualityCounts counts = Content.NuclearSalvo.Counts(owner);
                    // Falls back to the minion's own master only when an owner master was actually
                    // found and differs.
                    if (counts.TotalQualityCount <= 0 && owner != master)
                    {
                        counts = Content.NuclearSalvo.Counts(master);
                    }
                    // The pending attacker is the firing master's current body, which ModifyBlast
                    // compares with blast.attacker.
                    CharacterBody attacker = master ? master.GetBody() : null!;
                    if (counts.TotalQualityCount > 0 && attacker)
                    {
                        // A bonus of 1.25 multiplies the orb's damage by 2.25, and the same factor
                        // is stored for the blast.
                        float multiplier = 1f + Q.SumCapped(counts, 0.25f, 0.50f, 1.25f, 2.50f, 4.00f);
                        orb.damageValue *= multiplier;
                        _pending = new Pending
                        {
                            Multiplier = multiplier,
                            Attacker = attacker.gameObject,
                            Color = orb.damageColorIndex
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Nuclear Salvo: " + ex);
                // After an error nothing is pending, but orig still runs with whatever damage the
                // orb already holds.
                _pending = default;
            }

            try
            {
                orig(self);
            }
            finally
            {
                _pending = saved;
            }
        }

        // Applies the pending multiplier to a blast from the same attacker with the orb's color,
        // the ignite flag and no falloff.
        public static void ModifyBlast(BlastAttack blast)
        {
            // Nothing is pending when Multiplier is 1 or less (the default struct holds 0) or when
            // the stored attacker is gone.
            if (_pending.Multiplier <= 1f || !_pending.Attacker)
            {
                return;
            }
            bool tracking = blast.attacker == _pending.Attacker
                && blast.damageColorIndex == _pending.Color
                && blast.damageType.damageType.HasFlag(DamageType.IgniteOnHit)
                && blast.falloffModel == BlastAttack.FalloffModel.None;
            if (!tracking)
            {
                return;
            }
            // _pending is cleared after one use, so only the first matching blast during this
            // arrival is scaled.
            blast.baseDamage *= _pending.Multiplier;
            _pending = default;
        }

        /// <summary>
        /// Handoff from OnArrival to ModifyBlast: the factor, the attacker object to match and the
        /// orb's damage color.
        /// </summary>
        private struct Pending
        {
            public float Multiplier;
            public GameObject Attacker;
            public DamageColorIndex Color;
        }
    }

    /// <summary>
    /// Sand Sweeper - using a quality copy of the equipment refunds part of its cooldown
    /// for every enemy within range, up to a per-tier cap.
    /// </summary>
    internal static class SandSweeper
    {
        /// <summary>
        /// Radius around the user's core position within which enemies are counted.
        /// </summary>
        private const float Radius = 20f;

        public static void Init()
        {
            EquipmentSlot.onServerEquipmentActivatedDetailed += OnEquipmentActivated;
        }

        /// <summary>
        /// Handles every server equipment activation and returns early unless the equipment is a
        /// quality variant of the sweeper.
        /// </summary>
        private static void OnEquipmentActivated(EquipmentSlot slot, EquipmentIndex index, in EquipmentLocation location)
        {
            try
            {
                EquipmentQualityGroup sweeper = Content.SandSweeper.EquipmentGroup;
                if (!sweeper || !slot || !slot.characterBody || !slot.characterBody.inventory)
                {
                    return;
                }

                // The activated index is mapped to its None-tier base before the comparison, so
                // every quality variant matches. The tier check below then rejects the plain
                // equipment.
                if (QualityCatalog.GetEquipmentIndexOfQuality(index, QualityTier.None) != sweeper.BaseEquipmentIndex)
                {
                    return;
                }
                QualityTier tier = QualityCatalog.GetQualityTier(index);
                if (tier <= QualityTier.None)
                {
                    return;
                }

                // The callback only counts the enemies found; with none found, no cooldown is
                // deducted.
                int enemies = 0;
                Hooks.ForEachEnemyInRadius(slot.characterBody.corePosition, Radius,
                    Hooks.TeamOf(slot.characterBody), _ => enemies++);
                if (enemies == 0)
                {
                    return;
                }

                // Cooldown refund per enemy in range, capped per tier.
                float total = Mathf.Min(enemies * Q.ByTier(tier, 0.01f, 0.02f, 0.04f, 0.08f),
                    Q.ByTier(tier, 0.20f, 0.30f, 0.45f, 0.60f));
                // With a per-enemy value of 0.04 and a cap of 0.45, 8 enemies give 0.32 and 15
                // enemies give 0.60, which is held at 0.45. The result is deducted for the slot's
                // EquipmentLocation.
                slot.characterBody.inventory.DeductEquipmentCooldown(location, total);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("The Sand Sweeper: " + ex);
            }
        }
    }

    /// <summary>
    /// Festering Hunger - decay inflicted by a quality owner deals more damage. Sandswept's decay
    /// index is read by reflection once all content has loaded.
    /// </summary>
    internal static class FesteringHunger
    {
        /// <summary>
        /// Decay DoT index, compared with each inflicted DoT's index in the hook below.
        /// </summary>
        private static DotController.DotIndex? _decayIndex;

        public static void Init()
        {
            // Read only after all content has loaded so that Sandswept's DoT exists. Until then
            // every DoT passes through unchanged.
            RoR2Application.onLoad += () =>
            {
                try
                {
                    // Only a public static decayIndex field is looked up, and its value must unbox
                    // as DotController.DotIndex.
                    object? index = Type.GetType("Sandswept.DoTs.Decay, Sandswept")
                        ?.GetField("decayIndex", BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
                    if (index is DotController.DotIndex decay)
                    {
                        _decayIndex = decay;
                    }
                    else
                    {
                        Plugin.Log.LogWarning("Festering Hunger: decay not found in Sandswept; the damage bonus is off.");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"Festering Hunger: {ex.Message}; the damage bonus is off.");
                }
            };

            // Installed immediately on the same method that Smouldering Document hooks, and it
            // lets non-decay DoTs through untouched.
            On.RoR2.DotController.InflictDot_refInflictDotInfo += InflictDot;
        }

        private static void InflictDot(On.RoR2.DotController.orig_InflictDot_refInflictDotInfo orig, ref InflictDotInfo info)
        {
            try
            {
                // The bonus multiplies whatever damageMultiplier the inflict already carries
                // rather than replacing it, and spread stacks are skipped.
                if (_decayIndex.HasValue && info.dotIndex == _decayIndex.Value && NetworkServer.active
                    && Content.FesteringHunger.Active && info.attackerObject && !BleedingWitness.Spreading)
                {
                    ItemQualityCounts counts = Content.FesteringHunger.Counts(info.attackerObject.GetComponent<CharacterBody>());
                    if (counts.TotalQualityCount > 0)
                    {
                        // A bonus of 0.60 makes the decay deal 1.6 times its damage.
                        info.damageMultiplier *= 1f + Q.SumCapped(counts, 0.15f, 0.30f, 0.60f, 1.00f, 2.00f);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Festering Hunger: " + ex);
            }

            orig(ref info);
        }
    }

    /// <summary>
    /// Millenium - enemies caught in a quality owner's tidal cataclysm are slowed. The cataclysm is
    /// the blast that is silent, bypasses armor and has no falloff.
    /// </summary>
    internal static class Millenium
    {
        public static void Init()
        {
            // nothing to hook: the blast hook in Hooks calls AfterBlast after every blast
        }

        /// <summary>
        /// Inspects a blast after it has run. The flags are tested with HasFlag, so the blast may
        /// also carry other flags; a null hitPoints array ends the check early.
        /// </summary>
        public static void AfterBlast(BlastAttack blast, BlastAttack.Result result)
        {
            try
            {
                DamageType type = blast.damageType.damageType;
                if (!NetworkServer.active || !Content.Millenium.Active || !blast.attacker || result.hitPoints == null
                    || !type.HasFlag(DamageType.Silent) || !type.HasFlag(DamageType.BypassArmor)
                    || blast.falloffModel != BlastAttack.FalloffModel.None)
                {
                    return;
                }

                ItemQualityCounts counts = Content.Millenium.Counts(blast.attacker.GetComponent<CharacterBody>());
                if (counts.TotalQualityCount <= 0)
                {
                    return;
                }

                // Strength is rounded to a whole magnitude, so 44.6 becomes 45, and it is applied
                // with the duration to every live victim that was hit.
                int strength = Mathf.RoundToInt(Q.SumCapped(counts, 20f, 30f, 45f, 60f, 80f));
                float duration = Q.ByHighest(counts, 2f, 2.5f, 3f, 4f);
                foreach (BlastAttack.HitPoint hit in result.hitPoints)
                {
                    // Hit points without a hurt box, or whose health component is dead, are
                    // skipped.
                    HealthComponent? health = hit.hurtBox ? hit.hurtBox.healthComponent : null;
                    if (health && health.alive)
                    {
                        Buffs.ApplyMagnitude(health.body, Buffs.TimeSlowed, strength, duration);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Millenium: " + ex);
            }
        }
    }

    /// <summary>
    /// Preserved Atoll - quality copies shorten the strike-back's recharge cooldown buff, by up to
    /// 50%. The buff def is read from Sandswept by reflection once all content has loaded.
    /// </summary>
    internal static class PreservedAtoll
    {
        /// <summary>
        /// Stays null if the onLoad lookup fails, which makes the hook below a pass-through.
        /// </summary>
        private static BuffDef? _cooldownBuff;

        public static void Init()
        {
            RoR2Application.onLoad += () =>
            {
                try
                {
                    _cooldownBuff = Type.GetType("Sandswept.Items.VoidGreens.PreservedAtoll, Sandswept")
                        ?.GetField("cooldownBuff", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as BuffDef;
                    if (!_cooldownBuff)
                    {
                        Plugin.Log.LogWarning("Preserved Atoll: cooldown buff not found in Sandswept; the recharge cut is off.");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"Preserved Atoll: {ex.Message}; the recharge cut is off.");
                }
            };

            // Both this class and Sacrificial Band hook AddTimedBuff, and each changes only its
            // own cooldown buff.
            On.RoR2.CharacterBody.AddTimedBuff_BuffDef_float += AddTimedBuff;
        }

        /// <summary>
        /// Matches the incoming BuffDef by reference against the one read at load; the largest
        /// listed cut, 0.5, halves the buff's duration.
        /// </summary>
        private static void AddTimedBuff(On.RoR2.CharacterBody.orig_AddTimedBuff_BuffDef_float orig, CharacterBody self, BuffDef buffDef, float duration)
        {
            try
            {
                if (_cooldownBuff && buffDef == _cooldownBuff && NetworkServer.active && Content.PreservedAtoll.Active)
                {
                    ItemQualityCounts counts = Content.PreservedAtoll.Counts(self);
                    if (counts.TotalQualityCount > 0)
                    {
                        // A 0.35 cut turns a 10 s cooldown buff into 6.5 s.
                        duration *= 1f - Q.SumCapped(counts, 0.10f, 0.20f, 0.35f, 0.50f, 0.50f);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Preserved Atoll: " + ex);
            }

            orig(self, buffDef, duration);
        }
    }

    /// <summary>
    /// Makeshift Plate - kills by a quality owner restore part of its plating, which Sandswept's
    /// plate otherwise never gives back. The plating component is found by reflection.
    /// </summary>
    internal static class MakeshiftPlate
    {
        /// <summary>
        /// Nested PlatingManager component type and its public CurrentPlating and MaxPlating
        /// instance fields. The death handler is subscribed only when all three resolve.
        /// </summary>
        private static Type? _platingType;
        private static FieldInfo? _currentPlating;
        private static FieldInfo? _maxPlating;

        public static void Init()
        {
            _platingType = Type.GetType("Sandswept.Items.Greens.MakeshiftPlate+PlatingManager, Sandswept");
            _currentPlating = _platingType?.GetField("CurrentPlating", BindingFlags.Instance | BindingFlags.Public);
            _maxPlating = _platingType?.GetField("MaxPlating", BindingFlags.Instance | BindingFlags.Public);
            if (_platingType == null || _currentPlating == null || _maxPlating == null)
            {
                Plugin.Log.LogWarning("Makeshift Plate: plating not found in Sandswept; the plating refund is off.");
                return;
            }

            GlobalEventManager.onCharacterDeathServer += OnCharacterDeath;
        }

        private static void OnCharacterDeath(DamageReport report)
        {
            try
            {
                if (!NetworkServer.active || !Content.MakeshiftPlate.Active || report == null || !report.attackerBody)
                {
                    return;
                }

                ItemQualityCounts counts = Content.MakeshiftPlate.Counts(report.attackerBody);
                // GetComponent is called only for attackers with quality copies; attackers without
                // a plating component get nothing.
                Component? plating = counts.TotalQualityCount > 0 ? report.attackerBody.GetComponent(_platingType!) : null;
                if (!plating)
                {
                    return;
                }

                // 0.04 of 200 max plating restores 8, and plating never rises above its max.
                float max = (float)_maxPlating!.GetValue(plating);
                // Both fields are unboxed as float, so a field of any other type throws, and the
                // catch logs it.
                float current = (float)_currentPlating!.GetValue(plating);
                _currentPlating.SetValue(plating, Mathf.Min(current + max * Q.SumCapped(counts, 0.02f, 0.04f, 0.08f, 0.15f, 0.30f), max));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Makeshift Plate: " + ex);
            }
        }
    }

    /// <summary>
    /// Ceremonial Jar - the jar's burst heals its quality owner for a share of the damage it dealt.
    /// The burst is recognised by Sandswept's jar damage color, read by reflection.
    /// </summary>
    internal static class CeremonialJar
    {
        /// <summary>
        /// Jar damage color; if it isn't found, Init returns before subscribing, so the handler
        /// never runs without it.
        /// </summary>
        private static DamageColorIndex? _jarColor;

        public static void Init()
        {
            try
            {
                object? color = Type.GetType("Sandswept.Items.Reds.CeremonialJar, Sandswept")
                    ?.GetField("JarDamageColor", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
                if (!(color is DamageColorIndex jar))
                {
                    Plugin.Log.LogWarning("Ceremonial Jar: jar colour not found in Sandswept; the burst heal is off.");
                    return;
                }
                _jarColor = jar;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Ceremonial Jar: {ex.Message}; the burst heal is off.");
                return;
            }

            // Subscribed only after the color is found.
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            try
            {
                // Only damage in the jar's color from an attacker with a health component
                // qualifies.
                if (!NetworkServer.active || !Content.CeremonialJar.Active || report?.damageInfo == null
                    || report.damageInfo.damageColorIndex != _jarColor || !report.attackerBody || !report.attackerBody.healthComponent)
                {
                    return;
                }

                ItemQualityCounts counts = Content.CeremonialJar.Counts(report.attackerBody);
                if (counts.TotalQualityCount > 0)
                {
                    // Healed through Heal, so Red Spring Water still raises it: 0.08 of a 1000 burst heals 80.
                    report.attackerBody.healthComponent.Heal(report.damageDealt * Q.SumCapped(counts, 0.02f, 0.04f, 0.08f, 0.15f, 0.25f), default);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Ceremonial Jar: " + ex);
            }
        }
    }

    /// <summary>
    /// Torn Feather - while a quality owner is airborne it holds Feather Fury, which ends half a
    /// second after landing.
    /// </summary>
    internal static class TornFeather
    {
        /// <summary>
        /// Component added through AddItemBehavior for bodies with quality copies. Its FixedUpdate
        /// reapplies Feather Fury on each physics tick the body is off the ground.
        /// </summary>
        internal sealed class TornFeatherQualityBehavior : CharacterBody.ItemBehavior
        {
            private void FixedUpdate()
            {
                try
                {
                    // Refreshed every tick in the air, so the last refresh runs out 0.5 s after
                    // landing.
                    if (NetworkServer.active && body && body.characterMotor && !body.characterMotor.isGrounded)
                    {
                        ItemQualityCounts counts = Content.TornFeather.Counts(body);
                        // Counts are read every tick, so a change in quality copies alters the
                        // magnitude on the next tick; the rounded sum turns 35.4 into 35.
                        Buffs.ApplyMagnitude(body, Buffs.FeatherFury, Mathf.RoundToInt(Q.SumCapped(counts, 10f, 20f, 35f, 60f, 100f)), 0.5f);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Torn Feather: " + ex);
                }
            }
        }

        public static void Init()
        {
            // Re-run on each inventory change so that gaining or losing quality copies adds or
            // removes the component.
            CharacterBody.onBodyInventoryChangedGlobal += body =>
            {
                try
                {
                    if (NetworkServer.active && body && Content.TornFeather.Active)
                    {
                        body.AddItemBehavior<TornFeatherQualityBehavior>(Content.TornFeather.Counts(body).TotalQualityCount);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Torn Feather: " + ex);
                }
            };
        }
    }

    /// <summary>
    /// Galvanic Cell Shield - activating a quality copy of the equipment gives barrier, a share of
    /// the user's full combined health by tier.
    /// </summary>
    internal static class GalvanicCellShield
    {
        public static void Init()
        {
            EquipmentSlot.onServerEquipmentActivatedDetailed += OnEquipmentActivated;
        }

        /// <summary>
        /// Runs on every server equipment activation and returns early for any equipment that isn't
        /// a quality variant of the shield.
        /// </summary>
        private static void OnEquipmentActivated(EquipmentSlot slot, EquipmentIndex index, in EquipmentLocation location)
        {
            try
            {
                EquipmentQualityGroup shield = Content.GalvanicCellShield.EquipmentGroup;
                if (!NetworkServer.active || !shield || !slot || !slot.characterBody || !slot.characterBody.healthComponent)
                {
                    return;
                }

                // Any quality variant matches by its base equipment index; the tier check then
                // excludes the plain version.
                if (QualityCatalog.GetEquipmentIndexOfQuality(index, QualityTier.None) != shield.BaseEquipmentIndex)
                {
                    return;
                }
                QualityTier tier = QualityCatalog.GetQualityTier(index);
                if (tier <= QualityTier.None)
                {
                    return;
                }

                // A Rare copy on 500 combined health gives 75 barrier.
                HealthComponent health = slot.characterBody.healthComponent;
                // fullCombinedHealth is read at activation, so the barrier follows the user's
                // current maximum health and shield.
                health.AddBarrier(health.fullCombinedHealth * Q.ByTier(tier, 0.10f, 0.15f, 0.25f, 0.40f));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Galvanic Cell Shield: " + ex);
            }
        }
    }
}
