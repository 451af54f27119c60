/*
 * Turns Quality stack counts into effect values, either by weighting every tier's count or by
 * picking one value for a single tier. For 2 uncommon and 1 epic with weights 5, 10, 15 and 20,
 * Sum gives 2·5 + 1·15 = 25, and ByHighest gives 15. SumCapped limits the weighted sum to cap.
 * ByHighest and ByTier return 0 for any tier outside the four listed, including when no quality is
 * held.
 */
using ItemQualities;
using UnityEngine;

namespace SandsweptQuality
{
    internal static class Q
    {
        public static float Sum(in ItemQualityCounts c, float uncommon, float rare, float epic, float legendary) =>
            c.UncommonCount * uncommon + c.RareCount * rare + c.EpicCount * epic + c.LegendaryCount * legendary;

        public static float SumCapped(in ItemQualityCounts c, float uncommon, float rare, float epic, float legendary, float cap) =>
            Mathf.Min(Sum(in c, uncommon, rare, epic, legendary), cap);

        public static float ByHighest(in ItemQualityCounts c, float uncommon, float rare, float epic, float legendary)
        {
            switch (c.HighestQuality)
            {
                case QualityTier.Uncommon: return uncommon;
                case QualityTier.Rare: return rare;
                case QualityTier.Epic: return epic;
                case QualityTier.Legendary: return legendary;
                default: return 0f;
            }
        }

        public static float ByTier(QualityTier tier, float uncommon, float rare, float epic, float legendary)
        {
            switch (tier)
            {
                case QualityTier.Uncommon: return uncommon;
                case QualityTier.Rare: return rare;
                case QualityTier.Epic: return epic;
                case QualityTier.Legendary: return legendary;
                default: return 0f;
            }
        }
    }
}
