/*
 * Tests for the second batch of quality items: each test spawns bodies through Game, grants an
 * item at a quality tier, then checks timers, radii, heal amounts or health lost against a plain
 * body that holds no item. Damage-over-time stacks are read from the controller's private list
 * through reflection, and Time.Step advances the clock so that timed buffs and stacks can tick and
 * expire.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ItemQualities;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using Xunit;
using DotIndex = RoR2.DotController.DotIndex;
using Greens = Sandswept.Items.Greens;
using RB = RoR2.RoR2Content.Buffs;

namespace SandsweptQuality.Tests
{
    public class Phase2Tests : GameTest
    {
        /// <summary>
        /// Reflection handle on DotController's private stack list, resolved once and shared by
        /// every Dots call.
        /// </summary>
        private static readonly FieldInfo StackList = typeof(DotController).GetField("dotStackList", BindingFlags.Instance | BindingFlags.NonPublic);

        private static List<DotController.DotStack> Dots(CharacterBody b)
        {
            // A body that has never been dotted has no controller, so an empty list is returned
            // and Count or Assert.Empty still work.
            var c = DotController.FindDotController(b.gameObject);
            return c ? (List<DotController.DotStack>)StackList.GetValue(c) : new List<DotController.DotStack>();
        }

        private static int Count(CharacterBody b, DotIndex i) => Dots(b).Count(s => s.dotIndex == i);

        /// <summary>
        /// Each loop pass calls InflictDot once with a 4 second duration, so n passes make n
        /// separate stacks. A null total leaves the stack's damage to the game's own per-dot rules.
        /// </summary>
        private static void Dot(CharacterBody from, CharacterBody to, DotIndex i, int n = 1, float? total = null)
        {
            for (int k = 0; k < n; k++)
            {
                var info = new InflictDotInfo { victimObject = to.gameObject, attackerObject = from.gameObject, dotIndex = i, duration = 4f, damageMultiplier = 1f, totalDamage = total };
                DotController.InflictDot(ref info);
            }
        }

        /// <summary>
        /// Health lost, which is only meaningful while the body is still alive.
        /// </summary>
        private static float Lost(CharacterBody b) => b.maxHealth - b.healthComponent.health;

        private static CharacterBody Holder(Entry entry, QualityTier tier = QualityTier.Rare, int count = 1)
        {
            var b = Plain();
            Game.Give(b, entry, tier, count);
            return b;
        }

        private static CharacterBody Plain() => Game.Spawn(TeamIndex.Player, 1000f);

        /// <summary>
        /// First throws if the buff is absent, so callers must grant the buff before reading its
        /// timer.
        /// </summary>
        private static float Timer(CharacterBody b, BuffDef d) => b.timedBuffs.First(t => t.buffIndex == d.buffIndex).timer;

        [Fact]
        public void BleedingWitnessSpreadsAHoldersDotsToNearbyEnemies()
        {
            var holder = Holder(Content.BleedingWitness);
            var victim = Game.Enemy(0f);
            var near = Game.Enemy(10f);
            var far = Game.Enemy(20f);
            // Both bleeds are inflicted before baseDamage is raised to 24. The spread copies
            // assert 2.4 each, so their damage follows the holder's recalculated damage and not
            // the stored stacks.
            Dot(holder, victim, DotIndex.Bleed, 2);
            holder.baseDamage = 24f;
            holder.RecalculateStats();
            Game.Hit(holder, victim, 1000f);
            Assert.Equal(2, Count(near, DotIndex.Bleed));
            Assert.All(Dots(near), s => { Assert.Same(holder.gameObject, s.attackerObject); Assert.Equal(2.4f, s.damage, 3); });
            // Near at 10 units is reached and far at 20 is not, so the spread radius lies between
            // those two distances.
            Assert.Empty(Dots(far));
        }

        [Fact]
        public void BleedingWitnessCapsEachTypeAndCarriersPassOnOnlyAfterExpiry()
        {
            var holder = Holder(Content.BleedingWitness);
            var victim = Game.Enemy(0f);
            var other = Game.Tough(8f);
            var near = Game.Enemy(10f);
            var chain = Game.Enemy(22f);
            Dot(holder, near, DotIndex.Bleed, 2);
            Dot(holder, victim, DotIndex.Bleed, 7);
            Dot(holder, victim, DotIndex.Burn);
            Game.Hit(holder, victim, 1000f);
            // The victim carries 7 bleeds but each target gets at most 5 of a type. The single
            // burn is copied too.
            Assert.Equal(5, Count(other, DotIndex.Bleed));
            Assert.Equal(1, Count(other, DotIndex.Burn));
            // Near already held 2 bleeds and ends at 5, so the cap applies to a target's total
            // count and not only to the stacks added.
            Assert.Equal(5, Count(near, DotIndex.Bleed));
            Assert.Empty(Dots(chain));

            // Hitting a body that only holds spread stacks passes nothing on, even though chain is
            // 12 units from near.
            Game.Hit(holder, near, 1000f);
            Assert.Empty(Dots(chain));

            // After 5 seconds every 4 second stack has run out. Other gets a fresh bleed of its
            // own, and a hit on it reaches chain 14 units away.
            Time.Step(5f);
            Dot(holder, other, DotIndex.Bleed);
            Game.Hit(holder, other, 100000f);
            Assert.Equal(1, Count(chain, DotIndex.Bleed));
        }

        [Fact]
        public void BleedingWitnessSpreadsBurnAndDecayWithoutTheirBonusesAgain()
        {
            var holder = Holder(Content.BleedingWitness);
            Game.Give(holder, Content.SmoulderingDocument, QualityTier.Rare);
            Game.Give(holder, Content.FesteringHunger, QualityTier.Epic);
            var victim = Game.Enemy(0f);
            var other = Game.Tough(8f);
            Dot(holder, victim, DotIndex.Burn);
            Dot(holder, victim, Sandswept.DoTs.Decay.decayIndex);
            // Timer and damage are rounded to 3 places so the copies can be compared with the
            // originals as tuples.
            var original = Dots(victim).Select(s => (System.Math.Round(s.timer, 3), System.Math.Round(s.damage, 3))).ToList();
            Game.Hit(holder, victim, 1000f);
            // The copies match the originals, so Smouldering Document and Festering Hunger are not
            // applied a second time when the stacks spread.
            Assert.Equal(original, Dots(other).Select(s => (System.Math.Round(s.timer, 3), System.Math.Round(s.damage, 3))));
        }

        [Fact]
        public void SmoulderingDocumentBurnsLastLongerAndDealMore()
        {
            var holder = Holder(Content.SmoulderingDocument);
            var plain = Plain();
            var a = Game.Tough(0f);
            var b = Game.Tough(500f);
            // Both burns carry a fixed total of 100 over the 4 second duration, which makes the
            // health lost directly comparable.
            Dot(holder, a, DotIndex.Burn, total: 100f);
            Dot(plain, b, DotIndex.Burn, total: 100f);
            // 4 × 1.2 = 4.8, so a single Rare stack lengthens the burn by 20%.
            Assert.Equal(4.8f, Dots(a)[0].timer, 3);
            Time.Step(6f);
            // Six seconds outlasts the stretched burn. 100 grows to 120, so the total damage rises
            // by the same 20% as the duration.
            Assert.Equal(120f, Lost(a), 1);
            Assert.Equal(100f, Lost(b), 1);
        }

        [Fact]
        public void SmoulderingDocumentTouchesOnlyBurnsAndIsCapped()
        {
            var holder = Holder(Content.SmoulderingDocument);
            var maxed = Holder(Content.SmoulderingDocument, QualityTier.Legendary, 3);
            var e = Game.Enemy(0f);
            Dot(holder, e, DotIndex.Bleed);
            Dot(holder, e, DotIndex.StrongerBurn);
            Dot(maxed, e, DotIndex.Burn);
            // Order follows infliction: Bleed stays at 4, the Rare holder's StrongerBurn gets 4.8,
            // and the Legendary ×3 holder's Burn reaches 10, which is the cap at 2.5 times the
            // base.
            Assert.Equal(new[] { 4f, 4.8f, 10f }, Dots(e).Select(s => (float)System.Math.Round(s.timer, 3)));
        }

        private static BlastAttack Flare(CharacterBody by, float radius, float damage = 0f,
            DamageColorIndex? color = null)
        {
            // A zero-damage blast in the solar flare colour is what the item treats as a flare.
            // The blast is returned so that its radius can be read after Fire has run.
            var blast = new BlastAttack { attacker = by.gameObject, radius = radius, baseDamage = damage,
                damageColorIndex = color ?? Greens.SunFragment.SolarFlareColour, teamIndex = TeamIndex.Player };
            blast.Fire();
            return blast;
        }

        [Fact]
        public void SunFragmentWidensTheHoldersFlare()
        {
            var holder = Holder(Content.SunFragment);
            // A Rare holder's flare grows by 20%, from 10 to 12.
            Assert.Equal(12f, Flare(holder, 10f).radius, 3);
            Assert.Equal(10f, Flare(Plain(), 10f).radius);
        }

        [Fact]
        public void SunFragmentStopsAt24AndLeavesOtherBlasts()
        {
            var holder = Holder(Content.SunFragment);
            // 22 × 1.2 = 26.4, which is clamped to 24.
            Assert.Equal(24f, Flare(holder, 22f).radius);
            // A blast with nonzero damage or a different colour keeps its radius, so both
            // conditions are needed.
            Assert.Equal(10f, Flare(holder, 10f, damage: 5f).radius);
            Assert.Equal(10f, Flare(holder, 10f, color: DamageColorIndex.Default).radius);
        }

        private static float HealWith(CharacterBody b, params BuffDef[] buffs)
        {
            foreach (var d in buffs) b.SetBuffCount(d.buffIndex, 1);
            // Health is dropped to 10 so that a heal of 10 is never clipped by max health, and
            // Heal's return value is the full boosted amount.
            b.healthComponent.health = 10f;
            return b.healthComponent.Heal(10f, default);
        }

        [Fact]
        public void RedSpringWaterRaisesHealingPerBuff()
        {
            var buffs = new[] { RB.CloakSpeed, RB.FullCrit };
            // Two counted buffs raise the heal from 10 to 10.8, which is 4% per buff at Rare.
            Assert.Equal(10.8f, HealWith(Holder(Content.RedSpringWater), buffs), 3);
            Assert.Equal(10f, HealWith(Plain(), buffs));
        }

        [Fact]
        public void RedSpringWaterCountsFiveVisiblePositiveBuffsAndCapsTheBonus()
        {
            var six = new[] { RB.Cloak, RB.CloakSpeed, RB.FullCrit,
                RB.Immune, RB.ArmorBoost, RB.AttackSpeedOnCrit };
            // Six positive buffs count as only five, giving 5 × 4% = 20% and a heal of 12.
            Assert.Equal(12f, HealWith(Holder(Content.RedSpringWater), six), 3);
            // A slow, a debuff, the Sacrificial Band cooldown and Feather Fury all add nothing.
            Assert.Equal(10f, HealWith(Holder(Content.RedSpringWater), RB.Slow50, RB.DeathMark,
                Greens.SacrificialBand.cooldownBuff, Buffs.FeatherFury));
            // At Legendary ×3 the five counted buffs triple the heal to 30.
            Assert.Equal(30f, HealWith(Holder(Content.RedSpringWater, QualityTier.Legendary, 3), six), 3);
        }

        private static CharacterBody Cloaked(CharacterBody b)
        {
            // Both cloak buffs start at 3 seconds, so any change to the timer comes from kills.
            b.AddTimedBuff(RB.Cloak, 3f);
            b.AddTimedBuff(RB.CloakSpeed, 3f);
            return b;
        }

        private static void Kills(CharacterBody by, int n)
        {
            // Each call spawns a fresh enemy at the default spot and hits it for 1000.
            for (int k = 0; k < n; k++) Game.Hit(by, Game.Enemy(), 1000f);
        }

        [Fact]
        public void DriftingPerceptionKillsExtendTheCloak()
        {
            var holder = Cloaked(Holder(Content.DriftingPerception));
            var plain = Cloaked(Plain());
            Kills(holder, 1);
            Kills(plain, 1);
            // One kill adds a second to both cloak buffs, while the plain body stays at 3.
            Assert.Equal(4f, Timer(holder, RB.Cloak), 3);
            Assert.Equal(4f, Timer(holder, RB.CloakSpeed), 3);
            Assert.Equal(3f, Timer(plain, RB.Cloak));
        }

        [Fact]
        public void DriftingPerceptionBudgetCapsEachCloakAndResetsWithTheNext()
        {
            var holder = Cloaked(Holder(Content.DriftingPerception));
            Kills(holder, 6);
            // Six kills give only +4, from 3 to 7, so each cloak has a budget of 4 extra seconds.
            Assert.Equal(7f, Timer(holder, RB.Cloak), 3);
            // Eight seconds outlasts the 7 second cloak. A new cloak then gets a fresh budget, and
            // one kill gives 4 again.
            Time.Step(8f);
            Assert.False(holder.hasCloakBuff);
            Cloaked(holder);
            Kills(holder, 1);
            Assert.Equal(4f, Timer(holder, RB.Cloak), 3);
        }

        private static float Cooldown(CharacterBody b, BuffDef d, float duration)
        {
            b.AddTimedBuff(d, duration);
            return Timer(b, d);
        }

        [Fact]
        public void SacrificialBandShortensItsCooldownBuff()
        {
            var buff = Greens.SacrificialBand.cooldownBuff;
            // A Rare band cuts its 10 second cooldown buff by 20% to 8.
            Assert.Equal(8f, Cooldown(Holder(Content.SacrificialBand), buff, 10f), 3);
            Assert.Equal(10f, Cooldown(Plain(), buff, 10f));
        }

        [Fact]
        public void SacrificialBandCutIsCappedAndOnlyForItsBuff()
        {
            var maxed = Holder(Content.SacrificialBand, QualityTier.Epic);
            Game.Give(maxed, Content.SacrificialBand, QualityTier.Legendary);
            // Epic and Legendary together cut 60%, from 10 to 4. The Preserved Atoll cooldown buff
            // is left at 10.
            Assert.Equal(4f, Cooldown(maxed, Greens.SacrificialBand.cooldownBuff, 10f), 3);
            Assert.Equal(10f, Cooldown(maxed, Sandswept.Items.VoidGreens.PreservedAtoll.cooldownBuff, 10f));
        }

        private static float SweepCooldown(CharacterBody user, QualityTier tier)
        {
            user.inventory.SetEquipmentIndex(Content.SandSweeper.EquipmentGroup.GetEquipmentIndex(tier));
            Assert.True(user.GetComponent<EquipmentSlot>().ExecuteIfReady());
            // Ready time minus the current fixed time is the cooldown that remains right after
            // use.
            return user.inventory.equipmentReadyTime - Time.fixedTime;
        }

        [Fact]
        public void SandSweeperRefundsPerEnemyInRange()
        {
            foreach (float x in new[] { 5f, 10f, 15f, 25f }) Game.Enemy(x);
            // Base cooldown is 45. Enemies at 5, 10 and 15 count and the one at 25 does not, and
            // 45 − 42.3 = 2.7 means 0.9 (2%) per enemy.
            Assert.Equal(42.3f, SweepCooldown(Game.Spawn(), QualityTier.Rare), 2);
            Assert.Equal(45f, SweepCooldown(Game.Spawn(), QualityTier.None), 3);
        }

        [Fact]
        public void SandSweeperRefundStopsAtTheTierCap()
        {
            // Twenty enemies, all within 10.5 units, would give a 40% refund at 2% each. That is
            // clamped to 30%, and 45 × 0.7 = 31.5.
            for (int k = 0; k < 20; k++) Game.Enemy(1f + k * 0.5f);
            Assert.Equal(31.5f, SweepCooldown(Game.Spawn(), QualityTier.Rare), 2);
        }

        private static CharacterBody Drone(CharacterBody owner)
        {
            var drone = Plain();
            // Adding MinionOwnership to the drone's master links the drone to the owner's master,
            // which is where the item is looked up.
            drone.master.gameObject.AddComponent<MinionOwnership>().ownerMaster = owner.master;
            return drone;
        }

        private static void Salvo(CharacterBody drone, CharacterBody enemy) =>
            OrbManager.instance.AddOrb(new Greens.NuclearSalvoOrb
            {
                attacker = drone.gameObject, target = enemy.GetComponent<HurtBox>(), damageValue = 20f, damageColorIndex = DamageColorIndex.Item
            });

        [Fact]
        public void NuclearSalvoRaisesTheOrbAndBlastOfAnOwnersDrone()
        {
            var boosted = Game.Tough(0f);
            var plain = Game.Tough(500f);
            Salvo(Drone(Holder(Content.NuclearSalvo)), boosted);
            Salvo(Drone(Plain()), plain);
            // The owner's Rare item raises both the orb (20 to 30) and its blast (48 to 72) by 1.5
            // times.
            Assert.Equal(30f + 72f, Lost(boosted), 2);
            Assert.Equal(20f + 48f, Lost(plain), 2);
        }

        [Fact]
        public void NuclearSalvoFallsBackToTheDroneAndBoostsOnlyTheOrbsBlast()
        {
            var drone = Drone(Plain());
            // When the owner holds no item, the drone's own copy is used.
            Game.Give(drone, Content.NuclearSalvo, QualityTier.Rare);
            var enemy = Game.Tough(0f);
            Salvo(drone, enemy);
            Assert.Equal(102f, Lost(enemy), 2);
            new BlastAttack
            {
                attacker = drone.gameObject, position = enemy.transform.position, radius = 6f, baseDamage = 48f, teamIndex = TeamIndex.Player,
                damageColorIndex = DamageColorIndex.Item, damageType = DamageType.IgniteOnHit, falloffModel = BlastAttack.FalloffModel.None
            }.Fire();
            // A matching blast fired directly by the drone adds a plain 48, bringing the loss from
            // 102 to 150, so only the orb's blast is boosted.
            Assert.Equal(150f, Lost(enemy), 2);
        }
    }
}
