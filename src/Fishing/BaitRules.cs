/*
 * Clamps and quality steps for catching, done as pure float and int arithmetic with no game state.
 */
using System;

namespace FeelGood.Fishing
{
    /// <summary>Pure decisions behind everything admin configurable around catching. No
    /// game types.</summary>
    public static class BaitRules
    {
        /// <summary>chanceToTakeBite scaled by the admin's global factor, kept between 0 and 1.</summary>
        public static float BiteChance(float vanillaChance, float factor)
        {
            // BiteChance(0.6, 2) gives 1.2, clamped to 1, and a negative factor gives 0.
            return Math.Min(1f, Math.Max(0f, vanillaChance * factor));
        }

        /// <summary>Chance to attract a fish at all, capped at 0.9 so the
        /// factor can make fish come quicker but never guarantee one.</summary>
        public static float ComeChance(float baseChance, float factor)
        {
            // ComeChance(0.5, 2) gives 0.9 rather than 1.
            return Math.Min(0.9f, Math.Max(0f, baseChance * factor));
        }

        /// <summary>One quality step up when the roll is under the chance, never past the maximum.</summary>
        public static int Bigger(int quality, int maxQuality, float roll, float chance)
        {
            // A roll equal to the chance does not step up. Bigger(2, 3, 0.1, 0.25) gives 3, while
            // Bigger(3, 3, 0.1, 0.25) stays 3.
            return roll < chance && quality < maxQuality ? quality + 1 : quality;
        }
    }
}
