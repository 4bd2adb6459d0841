/*
 * Checks the arithmetic of the calm tiers with no game host: Effective scales a base radius by a
 * stage, NextStage cycles the three stages, and Percent reads a stage as the share of radius it
 * keeps. Stages outside the cycle read as the full radius, and Id builds a piece id from a form
 * and a tier.
 */
using FeelGood;
using Xunit;

namespace FeelGood.Tests
{
    public class CalmTiersTests
    {
        /// <summary>
        /// 46 at stage 2 keeps 50 %, which is 23. For 2 m, 50 % would be 1, so the floor lifts it
        /// back to 2.
        /// </summary>
        [Theory]
        [InlineData(46f, 2, 23f)]
        [InlineData(2f, 2, 2f)]    // never below the 2 m floor
        [InlineData(46f, 5, 46f)]  // a stray stage is the full radius
        [InlineData(46f, -1, 46f)]
        public void EffectiveScalesTheTierRadiusByTheStage(float radius, int stage, float expected)
        {
            Assert.Equal(expected, CalmTiers.Effective(radius, stage));
        }

        [Fact]
        public void StagesCycleAndReadAsPercent()
        {
            // Stages run 0 → 1 → 2 → 0, and a stray stage such as 7 steps to 1, just as stage 0
            // does.
            Assert.Equal(1, CalmTiers.NextStage(0));
            Assert.Equal(0, CalmTiers.NextStage(2));
            Assert.Equal(1, CalmTiers.NextStage(7));
            // Stage 1 keeps 75 %, stage 2 keeps 50 %, and any other stage, even a negative one,
            // reads as 100.
            Assert.Equal(75, CalmTiers.Percent(1));
            Assert.Equal(50, CalmTiers.Percent(2));
            Assert.Equal(100, CalmTiers.Percent(-3));
            // An id joins the form name and the tier with an underscore.
            Assert.Equal("fg_obelisk_3", CalmTiers.Id(CalmTiers.Obelisk, 3));
        }
    }
}
