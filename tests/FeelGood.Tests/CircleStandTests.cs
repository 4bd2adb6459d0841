/*
 * Tests the rune circle's standing logic as plain code. Classify sorts a position, given as
 * horizontal distance and height relative to the circle, into inside, edge or outside. A
 * CircleStand turns a series of Step calls into a single trigger. Step takes the zone, two flags
 * the tests use for travelling and pausing, the frame time and the seconds to stand, and returns
 * true on the frame the standing time reaches that limit. An Outside step must arm the stand
 * first; Used disarms it and Retry moves the timer back.
 */
using FeelGood.Runes.Core;
using Xunit;

namespace FeelGood.Tests
{
    public class CircleStandTests
    {
        /// <summary>
        /// Outside starts past 1.35 m across, more than 4 m above or more than 1.6 m below. Both
        /// 1.1 and 1.35 across count as edge, as do 3.5 above and 1 below. Inside covers 0.95
        /// across at 3 above.
        /// </summary>
        [Theory]
        [InlineData(1.4f, 0f, Zone.Outside)]   // beyond 1.35 across
        [InlineData(0f, 4.1f, Zone.Outside)]   // more than 4 above
        [InlineData(0f, -1.7f, Zone.Outside)]  // more than 1.6 below
        [InlineData(1.1f, 0f, Zone.Edge)]
        [InlineData(1.35f, 0f, Zone.Edge)]
        [InlineData(0.5f, 3.5f, Zone.Edge)]    // too high for inside, not yet outside
        [InlineData(0.5f, -1f, Zone.Edge)]
        [InlineData(0.95f, 3f, Zone.Inside)]
        [InlineData(0f, -0.6f, Zone.Inside)]
        public void ClassifyHasAnEdgeBandBetweenInsideAndOutside(float horizontal, float above, Zone expected)
        {
            Assert.Equal(expected, CircleStand.Classify(horizontal, above));
        }

        [Fact]
        public void TheCentreTheCircleWatchesForIsTheInsideZone()
        {
            // At the exact centre the result is Zone.Centre.
            Assert.Equal(Zone.Centre, CircleStand.Classify(0f, 0f));
        }

        [Fact]
        public void StandingCountsOnlyAfterLeavingTheCircle()
        {
            var s = new CircleStand();
            // Five seconds inside count for nothing while no Outside step has armed the stand.
            Assert.False(s.Step(Zone.Inside, false, false, 5f, 1f));  // not armed yet
            Assert.Equal(0f, s.Standing);
            Assert.False(s.Step(Zone.Outside, false, false, 0.5f, 1f));
            Assert.True(s.Armed);
            // Once armed, two 0.5 s steps inside reach the 1 s limit: the first leaves 0.5 and
            // returns false, and the second returns true.
            Assert.False(s.Step(Zone.Inside, false, false, 0.5f, 1f));
            Assert.True(s.Step(Zone.Inside, false, false, 0.5f, 1f));
        }

        [Fact]
        public void EdgeAndPauseClearTheTimerButKeepItArmed()
        {
            var s = new CircleStand();
            s.Step(Zone.Outside, false, false, 0.5f, 1f);
            s.Step(Zone.Inside, false, false, 0.5f, 1f);
            // An Edge step resets Standing to 0 without disarming.
            Assert.False(s.Step(Zone.Edge, false, false, 0.5f, 1f));
            Assert.Equal(0f, s.Standing);
            s.Step(Zone.Inside, false, false, 0.5f, 1f);
            // The third flag, pause, also clears the timer, and the stand stays armed.
            Assert.False(s.Step(Zone.Inside, false, true, 0.5f, 1f));
            Assert.Equal(0f, s.Standing);
            Assert.True(s.Armed);
        }

        [Fact]
        public void TravellingDisarmsAndClears()
        {
            var s = new CircleStand();
            s.Step(Zone.Outside, false, false, 0.5f, 1f);
            s.Step(Zone.Inside, false, false, 0.5f, 1f);
            // The second flag, travel, disarms and clears, so even 5 s inside afterwards does not
            // fire.
            Assert.False(s.Step(Zone.Inside, true, false, 0.5f, 1f));
            Assert.False(s.Armed);
            Assert.Equal(0f, s.Standing);
            Assert.False(s.Step(Zone.Inside, false, false, 5f, 1f));
        }

        [Fact]
        public void UsedDisarmsAndOnlyOutsideRearms()
        {
            var s = new CircleStand();
            s.Step(Zone.Outside, false, false, 0.5f, 1f);
            // The 1 s step inside fires the stand, and Used then disarms it.
            s.Step(Zone.Inside, false, false, 1f, 1f);
            s.Used();
            // Edge does not rearm, so 5 s inside still returns false.
            s.Step(Zone.Edge, false, false, 0.5f, 1f);
            Assert.False(s.Step(Zone.Inside, false, false, 5f, 1f));
            Assert.False(s.Armed);
            // Only after an Outside step does 1 s inside fire again.
            s.Step(Zone.Outside, false, false, 0.5f, 1f);
            Assert.True(s.Step(Zone.Inside, false, false, 1f, 1f));
        }

        [Fact]
        public void RetryFiresAgainHalfASecondLater()
        {
            var s = new CircleStand();
            s.Step(Zone.Outside, false, false, 0.5f, 3f);
            // Retry sets Standing half a second short of the limit, 3 - 0.5 = 2.5, so two 0.25 s
            // steps fire again.
            s.Retry(3f);
            Assert.Equal(2.5f, s.Standing);
            Assert.False(s.Step(Zone.Inside, false, false, 0.25f, 3f));
            Assert.True(s.Step(Zone.Inside, false, false, 0.25f, 3f));
            // With a limit under half a second, 0.3 - 0.5 would be negative, and Standing is held
            // at 0.
            s.Retry(0.3f);
            Assert.Equal(0f, s.Standing);
        }
    }
}
