using System;
using FeelGood.Follow.Core;
using Xunit;

namespace FeelGood.Tests
{
    public class FollowMathTests
    {
        [Theory]
        [InlineData(5f, 10f, 7.5f)]   // 5 m over the slack, worth 2.5 extra
        [InlineData(5f, 100f, 9f)]    // extra capped at maxExtra 4
        [InlineData(5f, 4f, 5f)]      // within stop + slack: the player's speed
        [InlineData(-3f, 4f, 0f)]     // a negative player speed counts as 0
        public void WantedSpeedGrowsWithTheGapUpToMaxExtra(float player, float distance, float expected)
        {
            Assert.Equal(expected, FollowMath.WantedSpeed(player, distance, 2f, 3f, 0.5f, 4f), 4);
        }

        [Theory]
        [InlineData(5f, 4f, 10f, 5f)]   // not pushed: own pace
        [InlineData(5f, 8f, 10f, 8f)]   // pushed below the cap
        [InlineData(5f, 12f, 10f, 10f)] // clamped to the cap
        [InlineData(5f, 12f, 3f, 5f)]   // a cap below the own speed never slows it
        public void BoostStaysBetweenOwnSpeedAndCap(float speed, float wanted, float cap, float expected)
        {
            Assert.Equal(expected, FollowMath.Boost(speed, wanted, cap));
        }

        [Theory]
        [InlineData(5f, 2f, 10f)]
        [InlineData(8f, 2f, 14f)]
        [InlineData(20f, 2f, 20f)]  // never below the own speed
        [InlineData(5f, 0.5f, 5f)]  // a factor below 1 counts as 1
        public void CapIsFactorTimesOwnSpeedUpToMaxSpeed(float own, float factor, float expected)
        {
            Assert.Equal(expected, FollowMath.Cap(own, factor, 14f));
        }

        [Fact]
        public void CeilingAddsAllowanceAndStopsAtFloor()
        {
            Assert.Equal(10f, FollowMath.Ceiling(6f, 12f, 4f, 0.5f, 0f));
            Assert.Equal(3f, FollowMath.Ceiling(6f, 0f, 4f, 2f, 3f));
        }

        [Theory]
        [InlineData(-60f, 0.5f)]
        [InlineData(20f, 1f)]
        [InlineData(95f, 0f)]
        public void HeadingFactorFallsEvenlyBetweenFullAndNone(float angle, float expected)
        {
            Assert.Equal(expected, FollowMath.HeadingFactor(angle, 30f, 90f), 4);
        }

        [Theory]
        [InlineData(false, 11f, 1f, true)]  // far behind
        [InlineData(false, 5f, 5f, true)]   // wants more than a trot
        [InlineData(true, 5f, 3.6f, true)]  // already running, above 0.85 trot
        [InlineData(false, 5f, 3.6f, false)]
        [InlineData(true, 9f, 1f, true)]    // already running, beyond 8 m
        [InlineData(false, 9f, 1f, false)]
        public void ShouldRunKeepsARunnerRunningLonger(bool running, float distance, float wanted, bool expected)
        {
            Assert.Equal(expected, FollowMath.ShouldRun(running, distance, wanted, 4f));
        }

        [Fact]
        public void PickAngleGoesStraightWhenThereIsRoom()
        {
            int side = -1;
            Assert.Equal(0f, FollowMath.PickAngle(a => 5f, 15f, 90f, 2f, ref side));
            Assert.Equal(-1, side);
        }

        [Fact]
        public void PickAngleWithoutPreferenceTakesSmallestTurnAndMoreRoom()
        {
            int side = 0;
            // both sides open at 15; the left has more room
            Assert.Equal(-15f, FollowMath.PickAngle(a => a == 0f ? 0f : a < 0 ? 4f : 3f, 15f, 90f, 2f, ref side));
            Assert.Equal(-1, side);
            // equal room goes right
            side = 0;
            Assert.Equal(15f, FollowMath.PickAngle(a => a == 0f ? 0f : 3f, 15f, 90f, 2f, ref side));
            Assert.Equal(1, side);
            // only the left opens, at 45
            side = 0;
            Assert.Equal(-45f, FollowMath.PickAngle(a => a <= -45f ? 3f : 0f, 15f, 90f, 2f, ref side));
            Assert.Equal(-1, side);
        }

        [Fact]
        public void PickAngleTriesThePreferredSideFirstThenTheOther()
        {
            int side = 1;
            // the left opens sooner, yet the preferred right wins
            Assert.Equal(30f, FollowMath.PickAngle(a => a >= 30f || a <= -15f ? 3f : 0f, 15f, 90f, 2f, ref side));
            Assert.Equal(1, side);
            // the right never opens: the preference flips
            Assert.Equal(-60f, FollowMath.PickAngle(a => a <= -60f ? 3f : 0f, 15f, 90f, 2f, ref side));
            Assert.Equal(-1, side);
            // the widest angle is still tried
            side = 1;
            Assert.Equal(90f, FollowMath.PickAngle(a => a >= 90f ? 3f : 0f, 15f, 90f, 2f, ref side));
        }

        [Fact]
        public void PickAngleWithNoWayGivesNaNAndDropsThePreference()
        {
            int side = 1;
            Assert.True(float.IsNaN(FollowMath.PickAngle(a => 0f, 15f, 90f, 2f, ref side)));
            Assert.Equal(0, side);
            Assert.True(float.IsNaN(FollowMath.PickAngle(a => 0f, 15f, 90f, 2f, ref side)));
            Assert.Equal(0, side);
        }

        [Fact]
        public void MayCatchUpOnlyWhenEveryConditionHolds()
        {
            Assert.True(FollowMath.MayCatchUp(true, 30f, 30f, 10f, 10f, true, false));
            Assert.False(FollowMath.MayCatchUp(true, 30f, 30f, 10f, 10f, true, true));
            Assert.False(FollowMath.MayCatchUp(true, 29f, 30f, 10f, 10f, true, false));
            Assert.False(FollowMath.MayCatchUp(true, 30f, 30f, 9f, 10f, true, false));
        }

        [Fact]
        public void StuckWatchReportsOncePerWindow()
        {
            var w = new StuckWatch();
            Assert.False(w.Update(0f, 0f, 0f, true, 2f, 0.5f));
            Assert.False(w.Update(1.9f, 0.3f, 0f, true, 2f, 0.5f));
            Assert.True(w.Update(2.1f, 0.3f, 0f, true, 2f, 0.5f));
            Assert.False(w.Update(4.0f, 0.3f, 0f, true, 2f, 0.5f));
            Assert.True(w.Update(4.1f, 0.3f, 0f, true, 2f, 0.5f));
        }

        [Fact]
        public void StuckWatchRestartsOnMovingOrNotTrying()
        {
            var w = new StuckWatch();
            w.Update(0f, 0f, 0f, true, 2f, 0.5f);
            Assert.False(w.Update(1.5f, 0.6f, 0f, true, 2f, 0.5f));  // moved: new start at 1.5
            Assert.False(w.Update(3f, 0.6f, 0f, true, 2f, 0.5f));
            Assert.False(w.Update(3.2f, 0.6f, 0f, false, 2f, 0.5f)); // a pause clears the window
            Assert.False(w.Update(4f, 0.6f, 0f, true, 2f, 0.5f));    // the first try starts it afresh
            Assert.False(w.Update(5.9f, 0.6f, 0f, true, 2f, 0.5f));
            Assert.True(w.Update(6.1f, 0.6f, 0f, true, 2f, 0.5f));
        }

        [Fact]
        public void ConfinedWatchCountsSinceEnteringThePresentCircle()
        {
            var w = new ConfinedWatch();
            Assert.Equal(0f, w.Update(10f, 5f, 5f, 1f));
            Assert.Equal(3f, w.Update(13f, 5.5f, 5f, 1f));
            Assert.Equal(0f, w.Update(14f, 7f, 5f, 1f));  // left the circle
            Assert.Equal(2f, w.Update(16f, 7f, 5f, 1f));
            w.Reset();
            Assert.Equal(0f, w.Update(20f, 7f, 5f, 1f));
        }

        [Fact]
        public void HeadwayWatchRestartsOnlyOnABetterStep()
        {
            var w = new HeadwayWatch();
            Assert.Equal(0f, w.Update(0f, 30f, 1f));
            Assert.Equal(5f, w.Update(5f, 29.5f, 1f));  // lowers best, no restart
            Assert.Equal(0f, w.Update(6f, 28.4f, 1f));  // beats 29.5 by more than 1
            Assert.Equal(4f, w.Update(10f, 40f, 1f));
            w.Reset();
            Assert.Equal(0f, w.Update(11f, 40f, 1f));
        }
    }
}
