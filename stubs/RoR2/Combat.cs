// Stand-in for Risk of Rain 2's combat: health, damage and its reports, blasts, sphere searches, damage over time, rolls and the states a hit can set.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [Flags]
    public enum DamageType { Generic = 0, IgniteOnHit = 1, Silent = 2, BypassArmor = 4, Stun1s = 8, Shock5s = 16 }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo { damageType = type };
    }

    public enum DamageColorIndex { Default, Bleed, Item, Count }

    public struct ProcChainMask
    {
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public float damage;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public bool rejected;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly GameObject attacker;
        public readonly float damageDealt;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
        }
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathServer;

        internal static void ServerDamageDealt(DamageReport report, bool killed)
        {
            onServerDamageDealt?.Invoke(report);
            if (killed) onCharacterDeathServer?.Invoke(report);
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health, shield, barrier;
        public bool isInFrozenState;
        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0f;
        public float fullHealth => body.maxHealth;
        public float fullShield => body.maxShield;
        public float fullCombinedHealth => fullHealth + fullShield;

        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.TakeDamageChain(TakeDamageOrig)(this, damageInfo);

        // Damage takes barrier first, then shield, then health; Immune rejects it.
        private static void TakeDamageOrig(HealthComponent self, DamageInfo damageInfo)
        {
            if (!NetworkServer.active || !self.alive || damageInfo.rejected) return;
            if (self.body.HasBuff(RoR2Content.Buffs.Immune))
            {
                damageInfo.rejected = true;
                return;
            }
            // No armor, crit or damage type, BypassArmor included, changes the amount here, while
            // in the game armor scales incoming damage.
            float rest = damageInfo.damage;
            float taken = Math.Min(self.barrier, rest);
            self.barrier -= taken;
            rest -= taken;
            taken = Math.Min(self.shield, rest);
            self.shield -= taken;
            rest -= taken;
            self.health = Math.Max(0f, self.health - rest);
            self.body.OnTakeDamage();
            var report = new DamageReport(damageInfo, self, damageInfo.damage);
            var setState = self.GetComponent<SetStateOnHurt>();
            if (setState) setState.OnTakeDamageServer(report);
            GlobalEventManager.ServerDamageDealt(report, !self.alive);
        }

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true) =>
            On.RoR2.HealthComponent.HealChain(HealOrig)(this, amount, procChainMask, nonRegen);

        private static float HealOrig(HealthComponent self, float amount, ProcChainMask procChainMask, bool nonRegen)
        {
            // The amount is used as given, while the game's Heal also scales it, for instance by
            // Rejuvenation Rack for non-regen healing, and refuses it under the HealingDisabled
            // buff.
            if (!NetworkServer.active || !self.alive || amount <= 0f) return 0f;
            float healed = Math.Min(amount, self.fullHealth - self.health);
            self.health += healed;
            return healed;
        }

        public void AddBarrier(float value)
        {
            if (NetworkServer.active && alive) barrier = Math.Min(barrier + value, fullCombinedHealth);
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamIndex teamIndex => GetComponent<TeamComponent>() is TeamComponent t && t ? t.teamIndex : TeamIndex.None;
    }

    public struct LayerIndex
    {
        public LayerMask mask;
        public static readonly LayerIndex entityPrecise = new LayerIndex { mask = new LayerMask { value = 1 << 14 } };
    }

    // Every hurtbox counts as in the layer; there is no physics.
    public class SphereSearch
    {
        public Vector3 origin;
        public float radius;
        public LayerMask mask;
        public QueryTriggerInteraction queryTriggerInteraction;
        private List<HurtBox> candidates = new List<HurtBox>();

        public SphereSearch RefreshCandidates()
        {
            candidates = Resources.FindObjectsOfTypeAll<HurtBox>()
                .Where(h => h.enabled && (h.transform.position - origin).sqrMagnitude <= radius * radius).ToList();
            return this;
        }

        public SphereSearch FilterCandidatesByHurtBoxTeam(TeamMask teamMask)
        {
            candidates.RemoveAll(h => !teamMask.HasTeam(h.teamIndex));
            return this;
        }

        public SphereSearch FilterCandidatesByDistinctHurtBoxEntities()
        {
            candidates = candidates.GroupBy(h => h.healthComponent).Select(g => g.First()).ToList();
            return this;
        }

        public SphereSearch OrderCandidatesByDistance()
        {
            candidates = candidates.OrderBy(h => (h.transform.position - origin).sqrMagnitude).ToList();
            return this;
        }

        public HurtBox[] GetHurtBoxes() => candidates.ToArray();

        public SphereSearch ClearCandidates()
        {
            candidates.Clear();
            return this;
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear }

        public struct HitPoint
        {
            public HurtBox hurtBox;
            public float distanceSqr;
        }

        public struct Result
        {
            public int hitCount;
            public HitPoint[] hitPoints;
        }

        public GameObject attacker;
        public Vector3 position;
        public float radius, baseDamage, procCoefficient = 1f;
        public TeamIndex teamIndex;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public FalloffModel falloffModel = FalloffModel.Linear;

        public Result Fire() => On.RoR2.BlastAttack.FireChain(FireOrig)(this);

        // Hits each enemy entity once within the radius; linear falloff lowers damage with distance.
        private static Result FireOrig(BlastAttack self)
        {
            var search = new SphereSearch { origin = self.position, radius = self.radius };
            search.RefreshCandidates().FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(self.teamIndex)).FilterCandidatesByDistinctHurtBoxEntities();
            var hits = search.GetHurtBoxes().Select(h => new HitPoint { hurtBox = h, distanceSqr = (h.transform.position - self.position).sqrMagnitude }).ToArray();
            foreach (var hit in hits)
            {
                float falloff = self.falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01((float)Math.Sqrt(hit.distanceSqr) / self.radius) : 1f;
                hit.hurtBox.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = self.attacker, damage = self.baseDamage * falloff, procCoefficient = self.procCoefficient,
                    damageType = self.damageType, damageColorIndex = self.damageColorIndex
                });
            }
            return new Result { hitCount = hits.Length, hitPoints = hits };
        }
    }

    public struct InflictDotInfo
    {
        public GameObject victimObject, attackerObject;
        public DotController.DotIndex dotIndex;
        public float duration, damageMultiplier;
        public float? totalDamage;
    }

    public class DotController : MonoBehaviour
    {
        /// <summary>
        /// The game also has DoTs such as Blight and SuperBleed ahead of StrongerBurn, so
        /// StrongerBurn's index and Count differ there.
        /// </summary>
        public enum DotIndex { None = -1, Bleed, Burn, Helfire, PercentBurn, Poison, StrongerBurn, Count }

        public class DotDef
        {
            public float interval, damageCoefficient;
            public DamageColorIndex damageColorIndex;
        }

        public class DotStack
        {
            public DotIndex dotIndex;
            public DotDef dotDef;
            public GameObject attackerObject;
            public float timer, damage;
            internal float tickStopwatch;
        }

        // The game's DoTs by index; a mod's are added after them.
        public static readonly List<DotDef> dotDefs = new List<DotDef>
        {
            new DotDef { interval = 0.25f, damageCoefficient = 0.2f, damageColorIndex = DamageColorIndex.Bleed },
            new DotDef { interval = 0.2f, damageCoefficient = 0.1f, damageColorIndex = DamageColorIndex.Item },
            new DotDef { interval = 0.2f, damageCoefficient = 0.02f, damageColorIndex = DamageColorIndex.Item },
            new DotDef { interval = 0.2f, damageCoefficient = 0.01f, damageColorIndex = DamageColorIndex.Item },
            new DotDef { interval = 0.333f, damageCoefficient = 0.01f, damageColorIndex = DamageColorIndex.Item },
            new DotDef { interval = 0.2f, damageCoefficient = 0.25f, damageColorIndex = DamageColorIndex.Item },
        };

        private readonly List<DotStack> dotStackList = new List<DotStack>();

        public static DotController FindDotController(GameObject victim) => victim ? victim.GetComponent<DotController>() : null;

        public static void InflictDot(ref InflictDotInfo info) => On.RoR2.DotController.InflictDotChain(InflictDotOrig)(ref info);

        // A stack deals its damage every interval until its timer runs out; a total damage is spread over those ticks.
        private static void InflictDotOrig(ref InflictDotInfo info)
        {
            if (!NetworkServer.active || !info.victimObject || info.duration <= 0f || info.dotIndex < 0 || (int)info.dotIndex >= dotDefs.Count) return;
            var def = dotDefs[(int)info.dotIndex];
            var controller = FindDotController(info.victimObject) ?? info.victimObject.AddComponent<DotController>();
            var attackerBody = info.attackerObject ? info.attackerObject.GetComponent<CharacterBody>() : null;
            float damage = info.totalDamage.HasValue
                ? info.totalDamage.Value / Math.Max(1f, info.duration / def.interval)
                : (attackerBody ? attackerBody.damage : 0f) * def.damageCoefficient * info.damageMultiplier;
            // No buff goes on the victim here, while the game keeps each DoT's associated buff,
            // such as Bleeding, on it.
            controller.dotStackList.Add(new DotStack { dotIndex = info.dotIndex, dotDef = def, attackerObject = info.attackerObject, timer = info.duration, damage = damage });
        }

        private void FixedUpdate()
        {
            var health = GetComponent<HealthComponent>();
            for (int i = 0; i < dotStackList.Count; i++)
            {
                var stack = dotStackList[i];
                stack.timer -= Time.fixedDeltaTime;
                stack.tickStopwatch += Time.fixedDeltaTime;
                if (stack.tickStopwatch < stack.dotDef.interval - 0.001f) continue;
                stack.tickStopwatch -= stack.dotDef.interval;
                if (health && health.alive)
                    health.TakeDamage(new DamageInfo { attacker = stack.attackerObject, damage = stack.damage, procCoefficient = 0f, damageColorIndex = stack.dotDef.damageColorIndex });
            }
            dotStackList.RemoveAll(s => s.timer <= 0.001f);
        }
    }

    public static class Util
    {
        public static bool CheckRoll(float percentChance, CharacterMaster effectOwnerMaster) =>
            CheckRoll(percentChance, effectOwnerMaster ? effectOwnerMaster.luck : 0f, effectOwnerMaster);

        // Each point of luck rolls once more, keeping the better (or, below zero, the worse) result.
        public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectOwnerMaster = null)
        {
            if (percentChance <= 0f) return false;
            bool hit = UnityEngine.Random.value * 100f < percentChance;
            for (int i = 0; i < Math.Abs((int)luck); i++)
            {
                bool again = UnityEngine.Random.value * 100f < percentChance;
                hit = luck > 0 ? hit || again : hit && again;
            }
            return hit;
        }

        public static GameObject FindNetworkObject(NetworkInstanceId id) =>
            Resources.FindObjectsOfTypeAll<NetworkIdentity>().FirstOrDefault(n => n.netId == id)?.gameObject;
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public struct CommonComponentCache
        {
            public CharacterBody characterBody;
        }

        public EntityStates.EntityState state;
        public CommonComponentCache commonComponents => new CommonComponentCache { characterBody = GetComponent<CharacterBody>() };

        public void SetState(EntityStates.EntityState newState)
        {
            newState.outer = this;
            state = newState;
        }
    }

    // Sets the hurt states a hit asks for; a freeze holds until the next state is set.
    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;

        public void OnTakeDamageServer(DamageReport report)
        {
            var type = report.damageInfo.damageType.damageType;
            // Any body with this component is stunned or shocked here, while the game first checks
            // the component's canBeStunned and related flags.
            if (type.HasFlag(DamageType.Stun1s)) SetState(new EntityStates.StunState());
            else if (type.HasFlag(DamageType.Shock5s)) SetState(new EntityStates.ShockState());
        }

        public void SetFrozen(float duration)
        {
            SetState(new EntityStates.FrozenState { duration = duration });
            GetComponent<HealthComponent>().isInFrozenState = true;
        }

        private void SetState(EntityStates.EntityState state)
        {
            if (!targetStateMachine) return;
            GetComponent<HealthComponent>().isInFrozenState = false;
            targetStateMachine.SetState(state);
        }
    }
}

namespace EntityStates
{
    public class EntityState
    {
        public RoR2.EntityStateMachine outer;
    }

    public class StunState : EntityState
    {
    }

    public class ShockState : EntityState
    {
    }

    public class FrozenState : EntityState
    {
        public float duration;
    }

    public class GenericCharacterMain : EntityState
    {
        public bool jumpInputReceived;

        public void ProcessJump(bool ignoreRequirements = false) => On.EntityStates.GenericCharacterMain.ProcessJumpChain(ProcessJumpOrig)(this, ignoreRequirements);

        // A requested jump goes through while the body has jumps left, and leaves the ground.
        private static void ProcessJumpOrig(GenericCharacterMain self, bool ignoreRequirements)
        {
            var body = self.outer.commonComponents.characterBody;
            var motor = body ? body.characterMotor : null;
            if (!motor || !self.jumpInputReceived || (!ignoreRequirements && motor.jumpCount >= body.maxJumpCount)) return;
            // Only the jump count and grounded flag change here, while the game also gives the
            // motor upward velocity and plays jump effects.
            motor.jumpCount++;
            motor.isGrounded = false;
        }
    }
}
