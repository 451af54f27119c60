/*
 * Exercises the first-phase quality effects through the game's real hit, buff, skill, jump and
 * chest paths. HitUntil repeats 1-damage hits until a condition holds. Jump sets the motor's
 * ground state and jump count, then runs the main state's jump. Drop opens a named chest and reads
 * the tier of the droplet it leaves. Timed effects are checked by stepping the clock in 0.02 s
 * fixed steps to just short of and just past an expected end. The asserted numbers fit a spawned
 * body with movement speed 7, attack speed 1 and damage 12.
 */
using System;
using System.Linq;
using System.Reflection;
using EntityStates;
using ItemQualities;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using SandsweptQuality.Effects;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace SandsweptQuality.Tests
{
    public class Phase1Tests : GameTest
    {
        // Hits of 1 damage until done() holds; false if it never does in 60 hits.
        private static bool HitUntil(CharacterBody a, CharacterBody v, Func<bool> done, DamageType type = DamageType.Generic, float proc = 1f)
        {
            for (int i = 0; i < 60; i++)
            {
                v.healthComponent.TakeDamage(new DamageInfo { attacker = a.gameObject, damage = 1f, procCoefficient = proc, damageType = type });
                if (done()) return true;
            }
            return false;
        }

        private static void Jump(CharacterBody b, bool air)
        {
            // A mid-air jump is set up as off the ground with one jump already used, and a ground
            // jump as grounded with none used.
            b.characterMotor.isGrounded = !air;
            b.characterMotor.jumpCount = air ? 1 : 0;
            // The body's state machine must be in GenericCharacterMain, the state that holds the
            // jump input and ProcessJump.
            var state = (GenericCharacterMain)b.GetComponent<EntityStateMachine>().state;
            state.jumpInputReceived = true;
            state.ProcessJump();
        }

        // A drop from a chest of that name holding Amber Knife at the tier; gives the dropped tier.
        private static QualityTier Drop(string chestName, QualityTier tier)
        {
            var chest = new GameObject(chestName).AddComponent<ChestBehavior>();
            chest.currentPickup = new UniquePickup(PickupCatalog.FindPickupIndex(Content.AmberKnife.Group.GetItemIndex(tier)));
            chest.ItemDrop();
            // Objects are listed in creation order, so the last droplet controller is the one this
            // chest just made.
            var droplet = Resources.FindObjectsOfTypeAll<PickupDropletController>().Last();
            UnityEngine.Object.Destroy(chest.gameObject);
            UnityEngine.Object.Destroy(droplet.gameObject);
            // Destroy only flags the droplet, so its pickup can still be read afterwards.
            return QualityCatalog.GetQualityTier(droplet.createPickupInfo.pickup.pickupIndex);
        }

        [Fact]
        public void BuffsAreCatalogedWithVanillaIconsAndChangeStats()
        {
            var own = new[] { Buffs.AmberEncased, Buffs.TimeSlowed, Buffs.Irradiated, Buffs.TimepieceRush, Buffs.PlutoniumRecharge, Buffs.FeatherFury };
            var vanilla = new[] { RoR2Content.Buffs.Slow80, RoR2Content.Buffs.Slow50, RoR2Content.Buffs.DeathMark, RoR2Content.Buffs.CloakSpeed, RoR2Content.Buffs.Immune, RoR2Content.Buffs.FullCrit };
            // Each buff of this mod shares its icon with the vanilla buff at the same position in
            // the other array, for example Amber Encased with Slow80.
            for (int i = 0; i < own.Length; i++)
            {
                Assert.Same(own[i], BuffCatalog.GetBuffDef(own[i].buffIndex));
                Assert.NotNull(own[i].iconSprite);
                Assert.Same(vanilla[i].iconSprite, own[i].iconSprite);
            }

            var b = Game.Spawn();
            b.SetBuffCount(Buffs.AmberEncased.buffIndex, 30);
            // The values fit buff counts read as percentages: 30 Amber takes speed 7 to 4.9 and
            // attack speed 1 to 0.7, 50 Time Slowed gives 3.5, 25 Feather Fury takes damage 12 to
            // 15, and 35 Timepiece Rush takes speed to 9.45.
            Assert.Equal(4.9f, b.moveSpeed, 3);
            Assert.Equal(0.7f, b.attackSpeed, 3);
            // Only the larger of Amber and Time Slowed counts for movement; Time Slowed leaves attacks alone.
            b.SetBuffCount(Buffs.TimeSlowed.buffIndex, 50);
            Assert.Equal(3.5f, b.moveSpeed, 3);
            Assert.Equal(0.7f, b.attackSpeed, 3);
            b.SetBuffCount(Buffs.AmberEncased.buffIndex, 0);
            b.SetBuffCount(Buffs.TimeSlowed.buffIndex, 0);
            b.SetBuffCount(Buffs.FeatherFury.buffIndex, 25);
            Assert.Equal(15f, b.damage, 3);
            b.SetBuffCount(Buffs.TimepieceRush.buffIndex, 35);
            Assert.Equal(9.45f, b.moveSpeed, 3);
        }

        [Fact]
        public void ApplyMagnitudeHoldsTheStrongerValueUntilItsTimeRunsOut()
        {
            var b = Game.Spawn();
            Buffs.ApplyMagnitude(b, Buffs.TimeSlowed, 50, 2f);
            Time.Step(1f);
            // A weaker but longer application leaves the stronger one in place without extending
            // it: the buff still ends between 1.9 and 2.1 s after the first call, not 5 s after
            // the second.
            Buffs.ApplyMagnitude(b, Buffs.TimeSlowed, 30, 5f);
            Assert.Equal(50, b.GetBuffCount(Buffs.TimeSlowed));
            Time.Step(0.9f);
            Assert.Equal(50, b.GetBuffCount(Buffs.TimeSlowed));
            Time.Step(0.2f);
            Assert.Equal(0, b.GetBuffCount(Buffs.TimeSlowed));

            // A buff the body lost while running is started afresh, not held at the old strength.
            Buffs.ApplyMagnitude(b, Buffs.TimeSlowed, 50, 2f);
            b.SetBuffCount(Buffs.TimeSlowed.buffIndex, 0);
            Buffs.ApplyMagnitude(b, Buffs.TimeSlowed, 30, 1f);
            Assert.Equal(30, b.GetBuffCount(Buffs.TimeSlowed));
        }

        [Fact]
        public void AmberKnifeEncasesByQualityAndEncasedHitsGiveBarrier()
        {
            var a = Game.Spawn(x: 1000f);
            Game.Give(a, Content.AmberKnife, QualityTier.Epic);
            var e = Game.Enemy();
            Assert.True(HitUntil(a, e, () => e.HasBuff(Buffs.AmberEncased)));
            // An Epic knife encases at 65 stacks, and the encasing ends between 2.9 and 3.1 s.
            Assert.Equal(65, e.GetBuffCount(Buffs.AmberEncased));
            Assert.Equal(0f, a.healthComponent.barrier);
            Time.Step(2.9f);
            Assert.Equal(65, e.GetBuffCount(Buffs.AmberEncased));
            Game.Hit(a, e, 500f);
            // A 500 hit on the encased enemy gives 20 barrier, which is 4 percent of the damage.
            Assert.Equal(20f, a.healthComponent.barrier, 3);
            Time.Step(0.2f);
            Assert.False(e.HasBuff(Buffs.AmberEncased));
        }

        [Fact]
        public void AmberKnifeNeedsQualityCopiesAndAProcCoefficient()
        {
            var plain = Game.Spawn(x: 1000f);
            Game.Give(plain, Content.AmberKnife, QualityTier.None);
            var a = Game.Spawn(x: 1000f);
            Game.Give(a, Content.AmberKnife, QualityTier.Legendary);
            var e = Game.Enemy();
            // Both attempts fail over all 60 hits: a None copy never encases, and neither does a
            // Legendary copy with proc coefficient 0; an encased hit from the None holder gives no
            // barrier either.
            Assert.False(HitUntil(plain, e, () => e.HasBuff(Buffs.AmberEncased)));
            Assert.False(HitUntil(a, e, () => e.HasBuff(Buffs.AmberEncased), proc: 0f));
            e.SetBuffCount(Buffs.AmberEncased.buffIndex, 30);
            Game.Hit(plain, e, 10f);
            Assert.Equal(0f, plain.healthComponent.barrier);
        }

        [Fact]
        public void FracturedTimepieceUtilityGivesRushAndPushesSpecial()
        {
            var b = Game.Spawn();
            Game.Give(b, Content.FracturedTimepiece, QualityTier.Rare);
            var skills = b.skillLocator;
            skills.primary.ExecuteIfReady();
            // The primary skill gives no rush; only the utility does.
            Assert.False(b.HasBuff(Buffs.TimepieceRush));

            skills.special.stock = 0;
            Assert.True(skills.utility.ExecuteIfReady());
            // With no special charge, using the utility pushes the special's recharge stopwatch
            // forward 0.8 s and grants 35 rush, 7 times 1.35 speed, which ends between 2.9 and 3.1
            // s.
            Assert.Equal(0.8f, skills.special.rechargeStopwatch, 3);
            Assert.Equal(35, b.GetBuffCount(Buffs.TimepieceRush));
            Assert.Equal(9.45f, b.moveSpeed, 3);
            Time.Step(2.9f);
            Assert.Equal(35, b.GetBuffCount(Buffs.TimepieceRush));
            Time.Step(0.2f);
            Assert.False(b.HasBuff(Buffs.TimepieceRush));

            // A full special is left alone.
            skills.special.stock = 1;
            skills.special.rechargeStopwatch = 0f;
            // The utility's stock is refilled because the first use spent it; a special that
            // already has its charge keeps its stopwatch at 0.
            skills.utility.stock = 1;
            skills.utility.ExecuteIfReady();
            Assert.Equal(0f, skills.special.rechargeStopwatch);
        }

        [Fact]
        public void TemporalTransistorMidAirJumpRechargesAndSlowsEnemiesInRange()
        {
            var b = Game.Spawn();
            Game.Give(b, Content.TemporalTransistor, QualityTier.Rare);
            var near = Game.Enemy();
            var far = Game.Enemy(15f);
            var primary = b.skillLocator.primary;
            primary.stock = 0;

            // A grounded jump does nothing; the mid-air jump below pushes the primary's stopwatch
            // 0.5 s and gives 50 Time Slowed to the enemy at 5 but not to the one at 15, ending
            // between 1.9 and 2.1 s.
            Jump(b, air: false);
            Assert.Equal(0f, primary.rechargeStopwatch);
            Assert.False(near.HasBuff(Buffs.TimeSlowed));

            Jump(b, air: true);
            Assert.Equal(0.5f, primary.rechargeStopwatch, 3);
            Assert.Equal(50, near.GetBuffCount(Buffs.TimeSlowed));
            Assert.False(far.HasBuff(Buffs.TimeSlowed));
            Time.Step(1.9f);
            Assert.Equal(50, near.GetBuffCount(Buffs.TimeSlowed));
            Time.Step(0.2f);
            Assert.False(near.HasBuff(Buffs.TimeSlowed));
        }

        [Fact]
        public void TemporalTransistorClientJumpIsPulsedByTheHostAndRepeatsAreDropped()
        {
            var b = Game.Spawn();
            Game.Give(b, Content.TemporalTransistor, QualityTier.Rare);
            var e = Game.Enemy();
            var primary = b.skillLocator.primary;
            primary.stock = 0;
            // With the server inactive, the jump takes the client path, yet the slow and the 0.5 s
            // push still happen; a second mid-air jump pushes nothing more.
            NetworkServer.active = false;

            Jump(b, air: true);
            Assert.Equal(50, e.GetBuffCount(Buffs.TimeSlowed));
            Assert.Equal(0.5f, primary.rechargeStopwatch, 3);
            Jump(b, air: true);
            Assert.Equal(0.5f, primary.rechargeStopwatch, 3);

            // A client receiving the pulse does nothing.
            NetworkServer.active = true;
            // The clock is run with the server active again, so the earlier slow runs out before
            // the pulse messages are tried.
            Time.Step(2.1f);
            NetworkServer.active = false;
            Assert.False(e.HasBuff(Buffs.TimeSlowed));
            new TransistorPulseMessage(b.networkIdentity.netId).Send(NetworkDestination.Clients);
            Assert.False(e.HasBuff(Buffs.TimeSlowed));
            // Only the copy sent to the server applies the slow, at 50 stacks.
            new TransistorPulseMessage(b.networkIdentity.netId).Send(NetworkDestination.Server);
            Assert.Equal(50, e.GetBuffCount(Buffs.TimeSlowed));
        }

        [Fact]
        public void CrownsDiamondRaisesDamageWithBarrierAndHurriesOutOfDanger()
        {
            var b = Game.Spawn();
            Game.Give(b, Content.CrownsDiamond, QualityTier.Rare);
            var e = Game.Enemy();
            Game.Hit(b, e, 10f);
            Assert.Equal(90f, e.healthComponent.health, 3);
            b.healthComponent.barrier = 5f;
            Game.Hit(b, e, 10f);
            // A 10-damage hit does 10 without barrier and 11 with it, a 10 percent rise.
            Assert.Equal(79f, e.healthComponent.health, 3);

            // outOfDangerStopwatch is not public, so it is set and read through reflection.
            var stopwatch = typeof(CharacterBody).GetField("outOfDangerStopwatch", BindingFlags.Instance | BindingFlags.NonPublic);
            stopwatch.SetValue(b, 5.5f);
            Time.Step(0.02f);
            // From 5.5, one step moves the stopwatch to 7, while from 3 it only gains the step's
            // 0.02.
            Assert.Equal(7f, (float)stopwatch.GetValue(b), 3);
            stopwatch.SetValue(b, 3f);
            Time.Step(0.02f);
            Assert.Equal(3.02f, (float)stopwatch.GetValue(b), 3);
        }

        [Fact]
        public void PocketPlutoniumShieldBreakIrradiatesNearbyEnemiesOncePerRecharge()
        {
            var b = Game.Spawn();
            Game.Give(b, Content.PocketPlutonium, QualityTier.Rare);
            b.baseMaxShield = 50f;
            b.RecalculateStats();
            b.healthComponent.shield = 50f;
            var near = Game.Enemy();
            var far = Game.Enemy(25f);

            // A 60 hit against 50 shield breaks it: the holder becomes Immune and starts
            // recharging, and the enemy at 5 gets 20 Irradiated while the one at 25 gets none.
            Game.Hit(near, b, 60f);
            Assert.True(b.HasBuff(RoR2Content.Buffs.Immune));
            Assert.True(b.HasBuff(Buffs.PlutoniumRecharge));
            Assert.Equal(20, near.GetBuffCount(Buffs.Irradiated));
            Assert.False(far.HasBuff(Buffs.Irradiated));
            Game.Hit(b, near, 10f);
            // The irradiated enemy takes 12 from a 10-damage hit, 20 percent more.
            Assert.Equal(88f, near.healthComponent.health, 3);

            Time.Step(4.1f);
            Assert.False(near.HasBuff(Buffs.Irradiated));
            b.healthComponent.shield = 50f;
            // After 4.1 s the irradiation is gone, yet a second break gives neither immunity nor
            // irradiation, so there is one burst per recharge.
            Game.Hit(near, b, 60f);
            Assert.False(b.HasBuff(RoR2Content.Buffs.Immune));
            Assert.False(near.HasBuff(Buffs.Irradiated));
        }

        [Fact]
        public void VipPassRaisesCategoryChestDropsOneTier()
        {
            var b = Game.Spawn();
            Game.Give(b, Content.UniversalVIPPass, QualityTier.Legendary);
            b.master.gameObject.AddComponent<PlayerCharacterMasterController>();
            var drops = Enumerable.Range(0, 10).Select(_ => Drop("CategoryChestDamage", QualityTier.None)).ToList();
            // Category chest drops at None either stay None or rise one tier to Uncommon, and with
            // seed 7 some but not all of ten rise; a plain Chest1 never raises its drop.
            Assert.All(drops, t => Assert.True(t == QualityTier.None || t == QualityTier.Uncommon));
            Assert.InRange(drops.Count(t => t == QualityTier.Uncommon), 1, 9);
            Assert.All(Enumerable.Range(0, 10), _ => Assert.Equal(QualityTier.None, Drop("Chest1", QualityTier.None)));
        }

        [Fact]
        public void VipPassNeedsAPlayerHolderAndStopsAtLegendary()
        {
            var b = Game.Spawn();
            Game.Give(b, Content.UniversalVIPPass, QualityTier.Legendary);
            Assert.All(Enumerable.Range(0, 10), _ => Assert.Equal(QualityTier.None, Drop("CategoryChestDamage", QualityTier.None)));
            b.master.gameObject.AddComponent<PlayerCharacterMasterController>();
            // Without a PlayerCharacterMasterController on the master nothing is raised, and a
            // Legendary drop stays Legendary because there is no higher tier.
            Assert.All(Enumerable.Range(0, 10), _ => Assert.Equal(QualityTier.Legendary, Drop("CategoryChestDamage", QualityTier.Legendary)));
        }

        [Fact]
        public void GlacialPlasmaHitsFrozenEnemiesHarder()
        {
            var a = Game.Spawn();
            Game.Give(a, Content.GlacialPlasma, QualityTier.Rare);
            var e = Game.Enemy();
            Game.Hit(a, e, 10f);
            // A 10-damage hit does 10 to an unfrozen enemy and 14 to a frozen one, a 40 percent
            // rise.
            Assert.Equal(90f, e.healthComponent.health, 3);
            e.GetComponent<SetStateOnHurt>().SetFrozen(2f);
            Game.Hit(a, e, 10f);
            Assert.Equal(76f, e.healthComponent.health, 3);
        }

        [Fact]
        public void GlacialPlasmaFreezesOnlyOnStunOrShock()
        {
            var a = Game.Spawn();
            Game.Give(a, Content.GlacialPlasma, QualityTier.Rare);
            var plain = Game.Enemy();
            var stunned = Game.Enemy();
            var shocked = Game.Enemy();
            Assert.False(HitUntil(a, plain, () => plain.healthComponent.isInFrozenState));
            Assert.True(HitUntil(a, stunned, () => stunned.healthComponent.isInFrozenState, DamageType.Stun1s));
            Assert.True(HitUntil(a, shocked, () => shocked.healthComponent.isInFrozenState, DamageType.Shock5s));
            // The freeze lasts Sandswept's configured 2 s.
            Assert.Equal(2f, ((FrozenState)shocked.GetComponent<EntityStateMachine>().state).duration);
        }
    }
}
