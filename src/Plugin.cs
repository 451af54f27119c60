/*
 * BepInEx entry point for the mod, plus shared damage and blast hooks used by the item effects.
 * Awake runs in a fixed order. It stores the logger and binds config before anything reads
 * Entry.Enabled. It adds the language folder and sets up the optional Risk of Options menu. It
 * then registers content, buffs and the network message, and calls each effect's Init in its own
 * try. Hooks wraps HealthComponent.TakeDamage and BlastAttack.Fire, so item code can change damage
 * or blasts before the original runs and react afterwards. It also offers helpers for finding
 * nearby enemies and a body's team.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using R2API.Networking;
using System.IO;

namespace SandsweptQuality
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(QualityGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(SandsweptGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.proctype", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(RiskOfOptionsCompat.GUID, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "jalnenia.SandsweptQuality";
        public const string PluginName = "SandsweptQuality";
        public const string PluginVersion = "1.1.0";
        public const string QualityGUID = "com.Gorakh.ItemQualities";
        public const string SandsweptGUID = "com.TeamSandswept.Sandswept";

        internal static ManualLogSource Log;

        public void Awake()
        {
            // Log must be set first, since every later step and the effect code log through it.
            Log = Logger;
            Content.BindConfig(Config);

            // The lang folder sits beside the plugin assembly and is added to the game's language
            // roots. Without it the mod still loads, but only an error is logged.
            string langFolder = Path.Combine(Path.GetDirectoryName(Info.Location), "lang");
            if (Directory.Exists(langFolder))
                RoR2.Language.collectLanguageRootFolders += folders => folders.Add(langFolder);
            else
                Log.LogError("Language folder missing: " + langFolder);

            // The menu is set up only when Risk of Options is loaded, so its types are not touched
            // otherwise. A failure there is logged and does not stop loading.
            if (Chainloader.PluginInfos.ContainsKey(RiskOfOptionsCompat.GUID))
            {
                try
                {
                    RiskOfOptionsCompat.Init(Info.Location);
                }
                catch (System.Exception ex)
                {
                    Log.LogWarning("Risk of Options setup failed: " + ex.Message);
                }
            }

            Content.Register();
            Buffs.Register();
            NetworkingAPI.RegisterMessageType<Effects.TransistorPulseMessage>();

            // Each effect's Init runs in its own try. When one throws, the error names its
            // declaring class and the remaining effects still initialize.
            var inits = new System.Action[]
            {
                Effects.Hooks.Init, Effects.AmberKnife.Init, Effects.FracturedTimepiece.Init, Effects.TemporalTransistor.Init,
                Effects.CrownsDiamond.Init, Effects.PocketPlutonium.Init, Effects.UniversalVIPPass.Init, Effects.GlacialPlasma.Init,
                Effects.BleedingWitness.Init, Effects.SmoulderingDocument.Init, Effects.SunFragment.Init, Effects.RedSpringWater.Init,
                Effects.DriftingPerception.Init, Effects.SacrificialBand.Init, Effects.NuclearSalvo.Init, Effects.SandSweeper.Init,
                Effects.FesteringHunger.Init, Effects.Millenium.Init, Effects.PreservedAtoll.Init, Effects.MakeshiftPlate.Init,
                Effects.CeremonialJar.Init, Effects.TornFeather.Init, Effects.GalvanicCellShield.Init
            };
            foreach (var init in inits)
            {
                try
                {
                    init();
                }
                catch (System.Exception ex)
                {
                    Log.LogError($"Failed to set up {init.Method.DeclaringType?.Name}: {ex}");
                }
            }
        }
    }
}

namespace SandsweptQuality.Effects
{
    internal static class Hooks
    {
        public static void Init()
        {
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
            On.RoR2.BlastAttack.Fire += BlastAttack_Fire;
        }

        /// <summary>
        /// The prefix acts only on the server, for unrejected hits above zero damage. Multipliers
        /// combine by product: 1.2 from one item and 0.8 from another give 0.96. Attacker-based
        /// multipliers are skipped when the attacker has no CharacterBody. An exception in the
        /// prefix or postfix is logged, and the original TakeDamage still runs.
        /// </summary>
        private static void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, RoR2.HealthComponent self, RoR2.DamageInfo damageInfo)
        {
            bool hadShield = false;
            try
            {
                if (UnityEngine.Networking.NetworkServer.active && self && damageInfo != null && !damageInfo.rejected && damageInfo.damage > 0)
                {
                    // This is recorded before damage is applied, so AfterDamage runs only for hits
                    // that landed while more than 1 shield was up.
                    hadShield = self.shield > 1f;
                    RoR2.CharacterBody attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<RoR2.CharacterBody>() : null;

                    float take = 1f;
                    take *= PocketPlutonium.DamageTakenMultiplier(self.body);
                    if (attacker)
                    {
                        take *= GlacialPlasma.DamageMultiplier(attacker, self);
                        take *= CrownsDiamond.DamageMultiplier(attacker);
                    }
                    // Damage is rewritten only when some multiplier differs from 1.
                    if (take != 1f) damageInfo.damage *= take;
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("TakeDamage prefix: " + ex);
            }

            orig(self, damageInfo);

            try
            {
                if (hadShield && UnityEngine.Networking.NetworkServer.active)
                    PocketPlutonium.AfterDamage(self);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("TakeDamage postfix: " + ex);
            }
        }

        /// <summary>
        /// Sun Fragment and then Nuclear Salvo may change the blast before it fires. Millenium then
        /// sees the finished result. The result is returned as orig produced it.
        /// </summary>
        private static RoR2.BlastAttack.Result BlastAttack_Fire(On.RoR2.BlastAttack.orig_Fire orig, RoR2.BlastAttack self)
        {
            try
            {
                if (UnityEngine.Networking.NetworkServer.active && self != null)
                {
                    SunFragment.ModifyBlast(self);
                    NuclearSalvo.ModifyBlast(self);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("BlastAttack prefix: " + ex);
            }

            RoR2.BlastAttack.Result result = orig(self);

            try
            {
                if (UnityEngine.Networking.NetworkServer.active && self != null)
                    Millenium.AfterBlast(self, result);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("BlastAttack postfix: " + ex);
            }
            return result;
        }

        /// <summary>
        /// Searches precise hurtboxes for enemies of team, one per entity, nearest first. It calls
        /// action on at most max living bodies. Dead or body-less targets and the excluded object
        /// are skipped and do not count toward max.
        /// </summary>
        public static void ForEachEnemyInRadius(UnityEngine.Vector3 origin, float radius, RoR2.TeamIndex team,
            System.Action<RoR2.CharacterBody> action, int max = int.MaxValue, UnityEngine.GameObject exclude = null)
        {
            var sphere = new RoR2.SphereSearch { origin = origin, radius = radius };
            sphere.mask = RoR2.LayerIndex.entityPrecise.mask;
            sphere.queryTriggerInteraction = UnityEngine.QueryTriggerInteraction.UseGlobal;
            sphere.RefreshCandidates();
            sphere.FilterCandidatesByHurtBoxTeam(RoR2.TeamMask.GetEnemyTeams(team));
            sphere.FilterCandidatesByDistinctHurtBoxEntities();
            sphere.OrderCandidatesByDistance();
            RoR2.HurtBox[] boxes = sphere.GetHurtBoxes();
            sphere.ClearCandidates();

            int n = 0;
            foreach (var box in boxes)
            {
                if (n >= max) break;
                var health = box ? box.healthComponent : null;
                if (!health || !health.alive || !health.body) continue;
                if (health.gameObject == exclude) continue;
                action(health.body);
                n++;
            }
        }

        /// <summary>
        /// Gives TeamIndex.None when the body or its team component is missing.
        /// </summary>
        public static RoR2.TeamIndex TeamOf(RoR2.CharacterBody body) =>
            (body && body.teamComponent) ? body.teamComponent.teamIndex : RoR2.TeamIndex.None;
    }
}
