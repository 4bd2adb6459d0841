/*
 * Table-driven checks of the pure rules in FishingRules: the advice ranking, the net verdict
 * order, catch-chance clamps, the scoop area, reel progress, thinking and reel speeds, and the
 * bite window. Each case passes fixed numbers and compares the result, for floats to the given
 * number of decimal places.
 */
using FeelGood.Fishing;
using Xunit;

namespace FeelGood.Tests
{
    public class FishingRulesTests
    {
        /// <summary>
        /// The rows set the ranking: stamina 0.1 while fighting gives Tired where 0.5 gives LetGo;
        /// hooked and pulling gives Pull even with a bite; a bite alone gives Bite; with no bite,
        /// pulling gives Reel and not pulling gives Wait.
        /// </summary>
        [Theory]
        [InlineData(true, true, true, 0.1f, false, Advice.Tired)]  // low stamina outranks fighting
        [InlineData(true, true, true, 0.5f, false, Advice.LetGo)]
        [InlineData(true, true, false, 0.5f, true, Advice.Pull)]   // a hooked fish outranks a bite
        [InlineData(true, false, false, 0.1f, true, Advice.Bite)]
        [InlineData(false, false, false, 1f, true, Advice.Reel)]
        [InlineData(false, false, false, 1f, false, Advice.Wait)]
        public void AdviseRanksHookedThenBiteThenReel(bool bite, bool hooked, bool fighting, float stamina, bool pulling, Advice expected)
        {
            Assert.Equal(expected, FishingRules.Advise(bite, hooked, fighting, stamina, pulling));
        }

        /// <summary>
        /// The limits here are depth 3.5, below 1 and quality 2; the rows show the order of checks:
        /// on a line, then quality 9 over 2, then depth 9 over 3.5, then below 9 over 1. Values
        /// equal to the limits pass as Ok.
        /// </summary>
        [Theory]
        [InlineData(9f, 9f, 9, true, NetVerdict.OnALine)]
        [InlineData(9f, 9f, 9, false, NetVerdict.TooBig)]
        [InlineData(9f, 9f, 2, false, NetVerdict.TooDeepWater)]
        [InlineData(1f, 9f, 2, false, NetVerdict.TooFarBelow)]
        [InlineData(3.5f, 1f, 2, false, NetVerdict.Ok)]  // a fish that fits is what the net takes
        public void JudgeReportsTheFirstFailingCheck(float depth, float below, int quality, bool onALine, NetVerdict expected)
        {
            Assert.Equal(expected, FishingRules.Judge(depth, below, quality, onALine, 3.5f, 1f, 2));
        }

        /// <summary>
        /// The last two rows hit the bounds: 0.9 with full skill stops at 0.95, and 0.2 against
        /// strength 20 and quality 4 stops at 0.15.
        /// </summary>
        [Theory]
        [InlineData(0.6f, 5f, 2, 0.5f, 0.485f)]
        [InlineData(0.5f, 2f, 1, 0f, 0.5f)]    // weak, small and unskilled: no change
        [InlineData(0.9f, 0f, 1, 1f, 0.95f)]   // at most 95 %
        [InlineData(0.2f, 20f, 4, 0f, 0.15f)]  // at least 15 %
        public void CatchChanceFallsWithStrengthAndQualityAndRisesWithSkill(float chance, float strength, int quality, float skill, float expected)
        {
            Assert.Equal(expected, FishingRules.CatchChance(chance, strength, quality, skill), 4);
        }

        /// <summary>
        /// The last two arguments are 2 and 1; side 0.7 at ahead 1 falls outside the strip that
        /// side 0.5 is inside, and any negative ahead is out.
        /// </summary>
        [Theory]
        [InlineData(0.9f, 2.3f, true)]   // in the circle at the far end
        [InlineData(0.5f, 1f, true)]     // in the strip out to it
        [InlineData(0.7f, 1f, false)]    // beside the strip
        [InlineData(0f, -0.5f, false)]   // behind the player
        public void UnderScoopIsTheFarCircleOrTheStrip(float side, float ahead, bool expected)
        {
            Assert.Equal(expected, FishingRules.UnderScoop(side, ahead, 2f, 1f));
        }

        /// <summary>
        /// The rows fit (start − length) / (start − 0.5) clamped to 0..1: start 20.5 with 10.5 left
        /// gives 10 / 20 = 0.5, and 25 left goes negative and is clamped to 0.
        /// </summary>
        [Theory]
        [InlineData(0.5f, 0f, 1f)]      // too short a start counts as reeled
        [InlineData(20.5f, 10.5f, 0.5f)]
        [InlineData(20.5f, 25f, 0f)]
        [InlineData(20.5f, 0.5f, 1f)]
        public void ProgressIsTheShareOfLineReeledIn(float start, float length, float expected)
        {
            Assert.Equal(expected, FishingRules.Progress(start, length), 4);
        }

        [Fact]
        public void WaitFactorShortensThinking()
        {
            // The values fit base × (1 / factor − 1), with 1 / factor capped at 10: factor 0.5
            // gives 0.02 × 1, and factor 0.01 gives 0.02 × 9 = 0.18.
            Assert.Equal(0f, FishingRules.ExtraThinking(0.02f, 1f));
            Assert.Equal(0.02f, FishingRules.ExtraThinking(0.02f, 0.5f), 5);
            Assert.Equal(0.18f, FishingRules.ExtraThinking(0.02f, 0.01f), 5);  // at most ten times as fast
            // Consistent with 1 − (1 − chance)^(1 / factor): 1 − 0.9² = 0.19; a chance of 1.5
            // comes back as 1.
            Assert.Equal(0.19f, FishingRules.ThinkChance(0.1f, 0.5f), 5);
            Assert.Equal(1f, FishingRules.ThinkChance(1.5f, 1f));
        }

        [Fact]
        public void GuidedReelTakesInOnlySlackAtReelSpeed()
        {
            // Any nonzero second argument, or a negative first one, yields 0; otherwise the amount
            // scales with the third argument, 1 giving 0.1 and 0.02 giving 0.02.
            Assert.Equal(0f, FishingRules.GuidedReel(10f, 0.2f, 1f));
            Assert.Equal(0.1f, FishingRules.GuidedReel(10f, 0f, 1f), 5);
            Assert.Equal(0.02f, FishingRules.GuidedReel(1f, 0f, 0.02f), 5);
            Assert.Equal(0f, FishingRules.GuidedReel(-1f, 0f, 1f));
        }

        [Theory]
        [InlineData(1f, 0.5f, 2f)]   // no faster reeling: the game's pull
        [InlineData(3f, 0.5f, 6f)]   // 7.6 cut to three times the game's
        [InlineData(1.5f, 0f, 3.2f)]
        public void RodPullSpeedGrowsWithReelFactorAndSkill(float factor, float skill, float expected)
        {
            // With the game's pull of 2, factor 1 keeps 2 and factor 3 would reach 7.6 but is held
            // to 6, three times the game's value.
            Assert.Equal(expected, FishingRules.RodPullSpeed(2f, factor, skill), 4);
        }

        [Theory]
        [InlineData(-0.1f, false)]
        [InlineData(0f, true)]
        [InlineData(1.5f, false)]
        public void BiteOpenWithinTheWindow(float age, bool expected)
        {
            // The window is 0 inclusive to 1.5 exclusive: age 0 is open, 1.5 and a negative age
            // are closed.
            Assert.Equal(expected, FishingRules.BiteOpen(age, 1.5f));
        }
    }
}
