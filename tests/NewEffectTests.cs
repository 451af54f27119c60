/*
 * Checks seven quality effects against the game's damage-over-time, blast, timed-buff, kill, hit
 * and equipment paths. Each check compares a holder of a quality copy with a plain body, or with
 * the same body before and after a change. DotDamage measures one second of a damage-over-time
 * effect as the health lost by a fresh 10000-health enemy, so two attackers can be compared by
 * ratio. Timed effects are checked by stepping the clock to just before and just after the
 * expected end.
 */
using System.Linq;
using ItemQualities;
using RoR2;
using Xunit;

namespace SandsweptQuality.Tests
{
    public class NewEffectTests : GameTest
    {
        private static float DotDamage(CharacterBody attacker, DotController.DotIndex dot)
        {
            // Each call makes a new tough enemy at x 1000, away from the bodies near the origin,
            // so every measurement starts from full health.
            var victim = Game.Tough(1000f);
            var info = new InflictDotInfo { victimObject = victim.gameObject, attackerObject = attacker.gameObject, dotIndex = dot, duration = 2f, damageMultiplier = 1f };
            DotController.InflictDot(ref info);
            // One second is 50 fixed steps of 0.02 s and falls inside the 2 s duration, so only
            // ticks from that second count.
            UnityEngine.Time.Step(1f);
            return 10000f - victim.healthComponent.health;
        }

        [Fact]
        public void FesteringHungerRaisesDecayOnly()
        {
            var holder = Game.Spawn();
            Game.Give(holder, Content.FesteringHunger, QualityTier.Epic);
            var plain = Game.Spawn(x: 500f);
            var decay = Sandswept.DoTs.Decay.decayIndex;
            // The ratio cancels the base tick damage: Epic Decay does 1.6 times what the plain
            // attacker's does, while Burn stays equal.
            Assert.Equal(1.6f, DotDamage(holder, decay) / DotDamage(plain, decay), 3);
            Assert.Equal(DotDamage(plain, DotController.DotIndex.Burn), DotDamage(holder, DotController.DotIndex.Burn), 3);
        }

        private static BlastAttack Cataclysm(CharacterBody attacker, DamageType type) => new BlastAttack
        {
            attacker = attacker.gameObject, radius = 10f, baseDamage = 1f, teamIndex = TeamIndex.Player,
            damageType = type, falloffModel = BlastAttack.FalloffModel.None
        };

        [Fact]
        public void MilleniumSlowsEnemiesCaughtInTheCataclysm()
        {
            var holder = Game.Spawn();
            Game.Give(holder, Content.Millenium, QualityTier.Rare);
            var enemies = new[] { Game.Enemy(3f), Game.Enemy(6f) };
            Cataclysm(holder, DamageType.Silent | DamageType.BypassArmor).Fire();
            Assert.All(enemies, e => Assert.Equal(30, e.GetBuffCount(Buffs.TimeSlowed)));
            // 2.46 s is 123 steps and 0.06 s adds three more, so the 30-stack slow ends between
            // 2.46 and 2.52 s.
            UnityEngine.Time.Step(2.46f);
            Assert.All(enemies, e => Assert.Equal(30, e.GetBuffCount(Buffs.TimeSlowed)));
            UnityEngine.Time.Step(0.06f);
            Assert.All(enemies, e => Assert.Equal(0, e.GetBuffCount(Buffs.TimeSlowed)));

            // The same blast without the Silent flag slows no one.
            Cataclysm(holder, DamageType.BypassArmor).Fire();
            Assert.All(enemies, e => Assert.Equal(0, e.GetBuffCount(Buffs.TimeSlowed)));
        }

        [Fact]
        public void PreservedAtollShortensItsCooldownBuff()
        {
            var buff = Sandswept.Items.VoidGreens.PreservedAtoll.cooldownBuff;
            var holder = Game.Spawn();
            Game.Give(holder, Content.PreservedAtoll, QualityTier.Epic);
            var plain = Game.Spawn();
            holder.AddTimedBuff(buff, 10f);
            plain.AddTimedBuff(buff, 10f);
            // Epic cuts the 10 s cooldown to 6.5 s, a factor of 0.65, while the plain body keeps
            // 10 s.
            Assert.Equal(6.5f, holder.timedBuffs.Single().timer, 3);
            Assert.Equal(10f, plain.timedBuffs.Single().timer, 3);
        }

        [Fact]
        public void MakeshiftPlateKillsRestorePlatingUpToMax()
        {
            var holder = Game.Spawn();
            Game.Give(holder, Content.MakeshiftPlate, QualityTier.Rare);
            var plating = holder.gameObject.AddComponent<Sandswept.Items.Greens.MakeshiftPlate.PlatingManager>();
            plating.MaxPlating = 200f;
            plating.CurrentPlating = 50f;
            Game.Hit(holder, Game.Enemy(), 1000f);
            // Each kill adds 8 plating, taking 50 to 58, and a kill at 198 stops at MaxPlating,
            // 200.
            Assert.Equal(58f, plating.CurrentPlating, 3);
            plating.CurrentPlating = 198f;
            Game.Hit(holder, Game.Enemy(), 1000f);
            Assert.Equal(200f, plating.CurrentPlating, 3);
        }

        [Fact]
        public void CeremonialJarBurstHealsItsOwner()
        {
            var holder = Game.Spawn();
            Game.Give(holder, Content.CeremonialJar, QualityTier.Epic);
            holder.baseMaxHealth = 1000f;
            holder.RecalculateStats();
            var enemy = Game.Tough(5f);
            // Only a hit with the jar's damage colour heals; the next hit, coloured as an item
            // hit, leaves health at 180.
            Game.Hit(holder, enemy, 1000f, Sandswept.Items.Reds.CeremonialJar.JarDamageColor);
            Assert.Equal(180f, holder.healthComponent.health, 3);
            Game.Hit(holder, enemy, 1000f, DamageColorIndex.Item);
            Assert.Equal(180f, holder.healthComponent.health, 3);
        }

        [Fact]
        public void TornFeatherGivesFuryInTheAirUntilShortlyAfterLanding()
        {
            var holder = Game.Spawn();
            Game.Give(holder, Content.TornFeather, QualityTier.Legendary);
            var motor = holder.characterMotor;
            UnityEngine.Time.Step(0.1f);
            // 12 is the grounded damage; in the air it becomes 12 times 1.6, which is 19.2.
            Assert.Equal(12f, holder.damage, 3);
            motor.isGrounded = false;
            UnityEngine.Time.Step(0.1f);
            Assert.Equal(12f * 1.6f, holder.damage, 3);
            motor.isGrounded = true;
            // The bonus still holds 0.4 s after landing and is gone by 0.54 s.
            UnityEngine.Time.Step(0.4f);
            Assert.Equal(12f * 1.6f, holder.damage, 3);
            UnityEngine.Time.Step(0.14f);
            Assert.Equal(12f, holder.damage, 3);
        }

        [Fact]
        public void GalvanicCellShieldGivesBarrierForQualityCopiesOnly()
        {
            var group = Content.GalvanicCellShield.EquipmentGroup;
            float Barrier(QualityTier tier)
            {
                var body = Game.Spawn();
                body.baseMaxHealth = 500f;
                body.RecalculateStats();
                body.inventory.SetEquipmentIndex(group.GetEquipmentIndex(tier));
                Assert.True(body.GetComponent<EquipmentSlot>().ExecuteIfReady());
                return body.healthComponent.barrier;
            }
            // Rare gives 75 barrier from 500 maximum health, 15 percent; the None copy still
            // activates but gives no barrier.
            Assert.Equal(75f, Barrier(QualityTier.Rare), 3);
            Assert.Equal(0f, Barrier(QualityTier.None));
        }
    }
}
