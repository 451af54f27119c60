using System;
using ItemQualities;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SandsweptQuality.Effects
{
    internal static class UniversalVIPPass
    {
        // setup hooks for the chest drops
        public static void Init()
        {
            On.RoR2.PickupDropletController.CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 += CreatePickupDroplet;
        }

        // upgrades the quality tier of drops coming from category chests
        private static void CreatePickupDroplet(On.RoR2.PickupDropletController.orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 orig, GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            // The try covers only the upgrade, so orig always creates the droplet, upgraded or
            // not.
            try
            {
                // server only, while the item is active, and only for category chests
                if (NetworkServer.active && Content.UniversalVIPPass.Active &&
                    pickupInfo.chest && IsCategoryChest(pickupInfo.chest.gameObject))
                {
                    // roll against the best quality the current players have
                    float chance = BestTeamChance();
                    // chance is a fraction, so 0.35 rolls at 35%. With zero luck and no master, no
                    // player's luck shifts the roll.
                    if (chance > 0 && Util.CheckRoll(chance * 100f, 0f, null))
                    {
                        PickupIndex currentPickup = pickupInfo.pickup.pickupIndex;
                        QualityTier quality = QualityCatalog.GetQualityTier(currentPickup);

                        // bumps the drop up one quality tier
                        if (quality < QualityTier.Legendary)
                        {
                            // Legendary is treated as the top tier and is never upgraded, and an
                            // unchanged or invalid index leaves the drop as it was.
                            PickupIndex next = QualityCatalog.GetPickupIndexOfQuality(currentPickup, quality + 1);
                            if (next != currentPickup && next.isValid)
                            {
                                UniquePickup pickup = pickupInfo.pickup;
                                pickup.pickupIndex = next;
                                pickupInfo.pickup = pickup;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Universal VIP Pass: " + e);
            }

            orig(pickupInfo, position, velocity);
        }

        // checks if the chest is a category chest
        private static bool IsCategoryChest(GameObject chest)
        {
            // fails early if chest is null
            if (!chest)
                return false;

            // some modders may use a purchase interaction to diffrentiate category chests
            // the vanilla way
            var pi = chest.GetComponent<PurchaseInteraction>();
            // Matching is a lowercase substring test, and null tokens count as empty strings.
            if (pi && ((pi.displayNameToken ?? "").ToLower().Contains("category") ||
                       (pi.contextToken ?? "").ToLower().Contains("category")))
                return true;

            // this will try to find words inside of the display tokens that say category
            var display = chest.GetComponent<GenericDisplayNameProvider>();
            if (display && (display.displayToken ?? "").ToLower().Contains("category"))
                return true;

            // failing the above it will just check if the object name contains category at all
            return chest.name.ToLower().Contains("category");
        }

        // loops through every player to find the highest quality chance bonus
        private static float BestTeamChance()
        {
            float best = 0f;
            // Only the single best player counts, and bonuses from several players are not added
            // together.
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                CharacterMaster master = player ? player.master : null;
                // Players without a current body are skipped, so their items do not count.
                if (!master || !master.GetBody())
                    continue;

                ItemQualityCounts counts = Content.UniversalVIPPass.Counts(master);
                if (counts.TotalQualityCount > 0)
                    best = Mathf.Max(best, Q.SumCapped(counts, 0.1f, 0.2f, 0.35f, 0.6f, 0.9f));
            }
            return best;
        }
    }
}
