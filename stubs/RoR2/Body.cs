// Stand-in for Risk of Rain 2's characters: masters, bodies with buffs and stats, inventories, teams, motors, skills and equipment.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// The game's TeamIndex also has Lunar and Void teams before Count, so its masks cover more
    /// teams than this one.
    /// </summary>
    public enum TeamIndex { None = -1, Neutral, Player, Monster, Count }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public struct TeamMask
    {
        public int mask;
        public bool HasTeam(TeamIndex team) => team >= 0 && (mask & (1 << (int)team)) != 0;
        public static TeamMask GetEnemyTeams(TeamIndex team) => new TeamMask { mask = ((1 << (int)TeamIndex.Count) - 1) & ~(team >= 0 ? 1 << (int)team : 0) };
    }

    public class CharacterMaster : MonoBehaviour
    {
        public float luck;
        private CharacterBody bodyInstance;
        public Inventory inventory => GetComponent<Inventory>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public CharacterBody GetBody() => bodyInstance;

        private void Awake() => gameObject.AddComponent<Inventory>();

        // Stand-in for spawning the master's body prefab: a body object of its own with the usual components, at full health.
        public CharacterBody SpawnBody(Vector3 position, TeamIndex team)
        {
            var go = new GameObject(name + "Body");
            go.transform.position = position;
            go.AddComponent<TeamComponent>().teamIndex = team;
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<HealthComponent>();
            go.AddComponent<HurtBox>();
            go.AddComponent<CharacterMotor>();
            go.AddComponent<EquipmentSlot>();
            var skills = go.AddComponent<SkillLocator>();
            skills.primary = AddSkill(go);
            skills.secondary = AddSkill(go);
            skills.utility = AddSkill(go);
            skills.special = AddSkill(go);
            var machine = go.AddComponent<EntityStateMachine>();
            machine.SetState(new EntityStates.GenericCharacterMain());
            go.AddComponent<SetStateOnHurt>().targetStateMachine = machine;
            var body = go.AddComponent<CharacterBody>();
            body.master = this;
            bodyInstance = body;
            inventory.onInventoryChanged += body.OnInventoryChanged;
            body.RecalculateStats();
            body.healthComponent.health = body.maxHealth;
            body.healthComponent.shield = body.maxShield;
            return body;
        }

        private static GenericSkill AddSkill(GameObject go)
        {
            var skill = go.AddComponent<GenericSkill>();
            skill.skillDef = ScriptableObject.CreateInstance<SkillDef>();
            skill.stock = skill.maxStock;
            return skill;
        }
    }

    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive and disabled objects, while the game's list
        /// holds only enabled controllers.
        /// </summary>
        public static PlayerCharacterMasterController[] instances => Resources.FindObjectsOfTypeAll<PlayerCharacterMasterController>();
        public CharacterMaster master => GetComponent<CharacterMaster>();
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> stacks = new Dictionary<ItemIndex, int>();
        public EquipmentIndex currentEquipmentIndex = EquipmentIndex.None;
        // The fixed time at which the equipment can be used again.
        public float equipmentReadyTime;
        public event Action onInventoryChanged;

        public int GetItemCount(ItemIndex index) => stacks.TryGetValue(index, out int n) ? n : 0;

        /// <summary>
        /// Works on any side here, while the game's GiveItem only logs a warning and returns when
        /// not on the server.
        /// </summary>
        public void GiveItem(ItemIndex index, int count = 1)
        {
            if (index == ItemIndex.None || count == 0) return;
            stacks[index] = Math.Max(0, GetItemCount(index) + count);
            onInventoryChanged?.Invoke();
        }

        public void SetEquipmentIndex(EquipmentIndex index)
        {
            currentEquipmentIndex = index;
            onInventoryChanged?.Invoke();
        }

        // Takes a share of the equipment's full cooldown off the time left.
        public void DeductEquipmentCooldown(EquipmentLocation location, float fraction)
        {
            var def = EquipmentCatalog.GetEquipmentDef(currentEquipmentIndex);
            if (def) equipmentReadyTime -= def.cooldown * fraction;
        }
    }

    // Where an equipment sits in an inventory; the stand-in inventory has one slot.
    public struct EquipmentLocation
    {
        public uint slot;
    }

    public class CharacterMotor : MonoBehaviour
    {
        public bool isGrounded = true;
        public int jumpCount;
    }

    public class CharacterBody : MonoBehaviour
    {
        public class ItemBehavior : MonoBehaviour
        {
            public CharacterBody body;
            public int stack;
        }

        public class TimedBuff
        {
            public BuffIndex buffIndex;
            public float timer;
        }

        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody> onBodyInventoryChangedGlobal;
        public event Action<GenericSkill> onSkillActivatedServer;
        public event Action<GenericSkill> onSkillActivatedAuthority;

        public CharacterMaster master;
        /// <summary>
        /// Fixed at true unless set, while the game works this out from the body's network
        /// authority.
        /// </summary>
        public bool hasEffectiveAuthority = true;
        public float baseMaxHealth = 100f, baseMaxShield, baseDamage = 12f, baseMoveSpeed = 7f, baseAttackSpeed = 1f;
        public float maxHealth, maxShield, damage, moveSpeed, attackSpeed;
        public int maxJumpCount = 2;
        public readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        private int[] buffs = new int[0];
        private float outOfDangerStopwatch;

        public Inventory inventory => master ? master.inventory : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public NetworkIdentity networkIdentity => GetComponent<NetworkIdentity>();
        public Vector3 corePosition => transform.position;
        public bool hasCloakBuff => HasBuff(RoR2Content.Buffs.Cloak);

        private void Start() => onBodyStartGlobal?.Invoke(this);

        /// <summary>
        /// Stats are recalculated at once on every inventory change here, while the game only marks
        /// them dirty and recalculates on a later fixed update.
        /// </summary>
        internal void OnInventoryChanged()
        {
            RecalculateStats();
            onBodyInventoryChangedGlobal?.Invoke(this);
        }

        internal void OnSkillActivated(GenericSkill skill)
        {
            if (NetworkServer.active) onSkillActivatedServer?.Invoke(skill);
            if (hasEffectiveAuthority) onSkillActivatedAuthority?.Invoke(skill);
        }

        internal void OnTakeDamage() => outOfDangerStopwatch = 0f;

        public int GetBuffCount(BuffIndex index) => index >= 0 && (int)index < buffs.Length ? buffs[(int)index] : 0;
        public int GetBuffCount(BuffDef def) => def ? GetBuffCount(def.buffIndex) : 0;
        public bool HasBuff(BuffIndex index) => GetBuffCount(index) > 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;

        public void SetBuffCount(BuffIndex index, int count)
        {
            if (index < 0) return;
            if (buffs.Length <= (int)index) Array.Resize(ref buffs, BuffCatalog.buffCount);
            buffs[(int)index] = Math.Max(0, count);
            RecalculateStats();
        }

        public void AddTimedBuff(BuffDef buffDef, float duration) => On.RoR2.CharacterBody.AddTimedBuffChain(AddTimedBuffOrig)(this, buffDef, duration);

        // A stacking buff gains a stack with its own timer; any other is refreshed to the longer time.
        private static void AddTimedBuffOrig(CharacterBody self, BuffDef buffDef, float duration)
        {
            // There is no server check here, while the game's AddTimedBuff only warns and returns
            // off the server.
            if (!buffDef || buffDef.buffIndex < 0) return;
            var timed = self.timedBuffs.FirstOrDefault(t => t.buffIndex == buffDef.buffIndex);
            if (timed != null && !buffDef.canStack)
            {
                timed.timer = Math.Max(timed.timer, duration);
                return;
            }
            self.timedBuffs.Add(new TimedBuff { buffIndex = buffDef.buffIndex, timer = duration });
            self.SetBuffCount(buffDef.buffIndex, buffDef.canStack ? self.GetBuffCount(buffDef) + 1 : 1);
        }

        public void ExtendTimedBuffIfPresent(BuffDef buffDef, float extension)
        {
            foreach (var t in timedBuffs)
                if (buffDef && t.buffIndex == buffDef.buffIndex) t.timer += extension;
        }

        public void AddItemBehavior<T>(int stack) where T : ItemBehavior
        {
            var behavior = GetComponent<T>();
            if (stack > 0)
            {
                if (!behavior)
                {
                    behavior = gameObject.AddComponent<T>();
                    behavior.body = this;
                }
                behavior.stack = stack;
            }
            else if (behavior)
                Destroy(behavior);
        }

        public void RecalculateStats() => On.RoR2.CharacterBody.RecalculateStatsChain(RecalculateStatsOrig)(this);

        /// <summary>
        /// Only base values are copied here; level, items and buffs add nothing, unlike the game's
        /// stat pass.
        /// </summary>
        private static void RecalculateStatsOrig(CharacterBody self)
        {
            self.maxHealth = self.baseMaxHealth;
            self.maxShield = self.baseMaxShield;
            self.damage = self.baseDamage;
            self.moveSpeed = self.baseMoveSpeed;
            self.attackSpeed = self.baseAttackSpeed;
        }

        private void FixedUpdate()
        {
            outOfDangerStopwatch += Time.fixedDeltaTime;
            foreach (var t in timedBuffs.ToArray())
            {
                t.timer -= Time.fixedDeltaTime;
                if (t.timer > 0f) continue;
                timedBuffs.Remove(t);
                SetBuffCount(t.buffIndex, GetBuffCount(t.buffIndex) - 1);
            }
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
        public GenericSkill[] AllSkills => new[] { primary, secondary, utility, special };
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillDef skillDef;
        public int stock;
        public float rechargeStopwatch;
        public int maxStock => skillDef ? skillDef.baseMaxStock : 1;
        public CharacterBody characterBody => GetComponent<CharacterBody>();

        /// <summary>
        /// The def's base interval as it stands, while the game scales it by the skill's cooldown
        /// scale and takes off its flat reduction.
        /// </summary>
        public float GetFinalRechargeInterval() => skillDef ? skillDef.baseRechargeInterval : 0f;

        public void RunRecharge(float dt)
        {
            if (stock >= maxStock) return;
            rechargeStopwatch += dt;
            float interval = GetFinalRechargeInterval();
            while (stock < maxStock && rechargeStopwatch >= interval)
            {
                rechargeStopwatch -= interval;
                stock++;
            }
            if (stock >= maxStock) rechargeStopwatch = 0f;
        }

        /// <summary>
        /// Only stock is checked here, while the game also asks the skill def whether the skill can
        /// execute.
        /// </summary>
        public bool ExecuteIfReady()
        {
            if (stock <= 0) return false;
            stock--;
            characterBody.OnSkillActivated(this);
            return true;
        }

        private void FixedUpdate() => RunRecharge(Time.fixedDeltaTime);
    }

    public class EquipmentSlot : MonoBehaviour
    {
        public delegate void EquipmentActivatedDetailed(EquipmentSlot slot, EquipmentIndex index, in EquipmentLocation location);
        public static event EquipmentActivatedDetailed onServerEquipmentActivatedDetailed;
        public CharacterBody characterBody => GetComponent<CharacterBody>();

        // Uses the equipment when it is ready: its cooldown starts, then the server is told.
        public bool ExecuteIfReady()
        {
            var inventory = characterBody ? characterBody.inventory : null;
            var def = inventory ? EquipmentCatalog.GetEquipmentDef(inventory.currentEquipmentIndex) : null;
            // Any ready equipment counts as used here, while the game starts the cooldown only
            // when the equipment's action reports success.
            if (!NetworkServer.active || !def || Time.fixedTime < inventory.equipmentReadyTime) return false;
            inventory.equipmentReadyTime = Time.fixedTime + def.cooldown;
            var location = new EquipmentLocation();
            onServerEquipmentActivatedDetailed?.Invoke(this, def.equipmentIndex, in location);
            return true;
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public int baseMaxStock = 1;
        public float baseRechargeInterval = 8f;
    }
}
