/*
 * Shared setup for every test. GameFixture loads the ItemQualities, Sandswept, RiskOfOptions and
 * this mod's plug-ins in that order, then runs the game's load once, keeping all console output
 * from that work as Log. GameTest's constructor removes every body and master left by earlier
 * tests before each test runs. Game's helpers spawn bodies through a new master, give a quality
 * group's item at a chosen tier, and deal hits that carry an attacker, damage, colour and type.
 */
using System;
using System.IO;
using BepInEx.Bootstrap;
using ItemQualities;
using RoR2;
using SandsweptQuality;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace SandsweptQuality.Tests
{
    // Loads the plug-ins and runs the game's load once for the whole run, as the example does: their hooks are static.
    public sealed class GameFixture
    {
        public readonly string Log;

        public GameFixture()
        {
            var console = Console.Out;
            var log = new StringWriter();
            // Output printed while loading is captured so tests can search it, and the finally
            // puts the console back even if a plug-in throws.
            Console.SetOut(log);
            try
            {
                Chainloader.LoadPlugin(typeof(ItemQualitiesPlugin));
                Chainloader.LoadPlugin(typeof(Sandswept.SandsweptPlugin));
                Chainloader.LoadPlugin(typeof(RiskOfOptions.RiskOfOptionsPlugin));
                Chainloader.LoadPlugin(typeof(Plugin));
                RoR2Application.Load();
            }
            finally
            {
                Console.SetOut(console);
            }
            Log = log.ToString();
        }
    }

    /// <summary>
    /// xUnit builds one GameFixture for this collection and runs the collection's tests one at a
    /// time, which the shared static state needs.
    /// </summary>
    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture>
    {
    }

    // Each test starts on an empty field, as the host, with its rolls seeded.
    [Collection("Game")]
    public abstract class GameTest
    {
        protected GameTest()
        {
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go.GetComponent<CharacterBody>() || go.GetComponent<CharacterMaster>()) UnityEngine.Object.Destroy(go);
            NetworkServer.active = true;
            UnityEngine.Random.InitState(7);
        }
    }

    internal static class Game
    {
        public static CharacterBody Spawn(TeamIndex team = TeamIndex.Player, float x = 0f) =>
            new GameObject("Test").AddComponent<CharacterMaster>().SpawnBody(new Vector3(x, 0f, 0f), team);

        public static CharacterBody Enemy(float x = 5f) => Spawn(TeamIndex.Monster, x);

        // An enemy that lives through the damage a test deals it.
        public static CharacterBody Tough(float x)
        {
            var e = Enemy(x);
            e.baseMaxHealth = 10000f;
            e.RecalculateStats();
            // Health is also set directly, so a caller can read the damage taken as 10000 minus
            // the remaining health.
            e.healthComponent.health = 10000f;
            return e;
        }

        public static void Give(CharacterBody body, Entry entry, QualityTier tier, int count = 1) =>
            body.inventory.GiveItem(entry.Group.GetItemIndex(tier), count);

        public static void Hit(CharacterBody attacker, CharacterBody victim, float damage, DamageColorIndex color = DamageColorIndex.Default, DamageType type = DamageType.Generic) =>
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = damage, damageColorIndex = color, damageType = type });
    }
}
