/*
 * Exercises PondState: kinds sorted by prefab, each holding fish sizes and breed and grow timers,
 * plus a food store and a clock. It covers adding, feeding, taking, time steps through Advance,
 * birth estimates, and the text form read by Parse and written by Serialize. Most tests use the
 * default PondSettings in S; those needing other limits build their own.
 */
using System.Linq;
using FeelGood.Fishing;
using Xunit;

namespace FeelGood.Tests
{
    public class PondStateTests
    {
        static readonly PondSettings S = new PondSettings();

        static PondState Pond(params (string prefab, int size)[] fish)
        {
            var p = new PondState();
            foreach (var f in fish) p.Add(f.prefab, f.size, S);
            return p;
        }

        [Fact]
        public void AddKeepsKindsSortedAndRespectsCapacity()
        {
            // Fish2 is added first yet Fish1 comes first, a size of 0 is stored as 1, an empty
            // name is refused, and a capacity of 2 rejects a third fish.
            var p = Pond(("Fish2", 2), ("Fish1", 0));
            Assert.Equal(new[] { "Fish1", "Fish2" }, p.Kinds.Select(k => k.Prefab));
            Assert.Equal(1, p.Kinds[0].Sizes[0]);  // below 1 is stored as 1
            Assert.False(p.Add("", 1, S));
            var small = new PondSettings { Capacity = 2 };
            Assert.False(p.Add("Fish1", 1, small));
            Assert.Equal(2, p.Total);
        }

        [Fact]
        public void FeedStopsAtTheFoodCap()
        {
            // From 28.5 one unit is taken, reaching 29.5; a second would pass the cap, so Feed
            // returns 0.
            var p = new PondState { Food = 28.5f };
            Assert.Equal(1, p.Feed(5, 1f, S));
            Assert.Equal(29.5f, p.Food);
            Assert.Equal(0, p.Feed(5, 1f, S));
        }

        [Fact]
        public void TakeGivesTheBiggestOfTheMostNumerousKind()
        {
            // Fish2 has three fish, so its largest, 3, goes first; the rest keep their order as 1,
            // 3.
            var p = Pond(("Fish1", 2), ("Fish2", 1), ("Fish2", 3), ("Fish2", 3));
            Assert.Equal(("Fish2", 3), p.Take(false));
            Assert.Equal(new[] { 1, 3 }, p.Kind("Fish2").Sizes);
            Assert.Equal(("Fish1", 2), p.Take(false, "Fish1"));
            Assert.Null(p.Kind("Fish1"));  // an emptied kind goes
            // equal counts: the first in sorted order, whatever the sizes
            Assert.Equal(("Fish1", 1), Pond(("Fish2", 5), ("Fish1", 1)).Take(false));
            Assert.Null(new PondState().Take(false));
        }

        [Fact]
        public void TakeWithKeepPairLeavesTwoAndAMateLossResetsBreeding()
        {
            var p = Pond(("Fish1", 1), ("Fish1", 1), ("Fish2", 1), ("Fish2", 1), ("Fish2", 2));
            // Fish1 has only a pair, so the largest Fish2 goes; then both kinds are down to two
            // and nothing is taken.
            Assert.Equal(("Fish2", 2), p.Take(true));
            Assert.Null(p.Take(true));
            p.Kind("Fish1").Breed = 600;
            // Taking one of the Fish1 pair leaves no mate, so its breed timer falls from 600 to 0.
            p.Take(false, "Fish1");
            Assert.Equal(0, p.Kind("Fish1").Breed);
        }

        [Fact]
        public void AFedPairBreedsAfterBreedSeconds()
        {
            var p = Pond(("Fish1", 1), ("Fish1", 1));
            p.Feed(5, 1f, S);
            // The first Advance only records the time; 1830 s later one fish is born and the pond
            // is fed.
            Assert.Equal(0, p.Advance(0, S).Born);  // the first read only anchors the clock
            var e = p.Advance(1800 + 30, S);
            Assert.Equal(1, e.Born);
            Assert.Equal(3, p.Total);
            Assert.False(e.Hungry);
        }

        [Fact]
        public void WithoutFoodBreedingWaitsAndFiresOnceFed()
        {
            var p = Pond(("Fish1", 3), ("Fish1", 3));
            p.Advance(0, S);
            // Unfed for 5000 s the pair breeds no young and the timer is held at BreedSeconds;
            // after feeding, 30 s gives one birth and food goes from 3 to 2.
            var e = p.Advance(5000, S);
            Assert.True(e.Hungry);
            Assert.Equal(0, e.Born);
            Assert.Equal(S.BreedSeconds, p.Kind("Fish1").Breed);
            p.Feed(3, 1f, S);
            Assert.Equal(1, p.Advance(5030, S).Born);  // one birth, none stored up
            Assert.Equal(2f, p.Food);
        }

        [Fact]
        public void GrowthTakesTheSmallestFishAndStopsAtMaxSize()
        {
            var p = Pond(("Fish1", 2), ("Fish1", 1), ("Fish1", 1), ("Fish1", 3));
            // BreedSeconds of 1e9 keeps births out; in 30 s one of the size-1 fish grows to 2.
            var s = new PondSettings { BreedSeconds = 1e9, GrowSeconds = 90 };
            p.Feed(1, 1f, s);
            p.Advance(0, s);
            Assert.Equal(1, p.Advance(30, s).Grown);  // three small fish, 30 s each
            Assert.Equal(new[] { 2, 2, 1, 3 }, p.Kinds[0].Sizes);

            var big = Pond(("Fish1", 3));
            // A pond whose only fish is already 3 drops its grow timer of 50 to 0.
            big.Kinds[0].Grow = 50;
            big.Advance(0, s);
            big.Advance(30, s);
            Assert.Equal(0, big.Kinds[0].Grow);
        }

        [Fact]
        public void AFullPondFreezesBreedingAndTheClockIsBounded()
        {
            var p = Pond(("Fish1", 3), ("Fish1", 3));
            var full = new PondSettings { Capacity = 2 };
            p.Kinds[0].Breed = 100;
            p.Advance(0, full);
            // A full pond keeps the timer at 100 through 300 s, and NextBirthIn gives −1.
            p.Advance(300, full);
            Assert.Equal(100, p.Kinds[0].Breed);
            Assert.Equal(-1, p.NextBirthIn(p.Kinds[0], full));

            var q = Pond(("Fish1", 3), ("Fish1", 3));
            var s = new PondSettings { MaxCatchUp = 60 };
            q.Advance(1000, s);
            q.Advance(900, s);  // a clock running back re-anchors
            Assert.Equal(900, q.Time);
            // The jump from 900 to 5000 moves the clock fully but adds only MaxCatchUp, 60, to the
            // breed timer.
            q.Advance(5000, s);
            Assert.Equal((5000d, 60d), (q.Time, q.Kinds[0].Breed));
        }

        [Fact]
        public void NextBirthInSharesTheRestBetweenPairs()
        {
            // Fish1 has four fish, two pairs, and gets an estimate of 600; the single Fish2 fish
            // has no mate and gets −1.
            var p = Pond(("Fish1", 3), ("Fish1", 3), ("Fish1", 3), ("Fish1", 3), ("Fish2", 3));
            p.Kind("Fish1").Breed = 600;
            Assert.Equal(600, p.NextBirthIn(p.Kind("Fish1"), S));
            Assert.Equal(-1, p.NextBirthIn(p.Kind("Fish2"), S));
        }

        [Fact]
        public void SerializeAndParseRoundTrip()
        {
            // Fields are a leading 1, food, time and kinds; a kind is sizes joined by dots, then
            // two timers, the first being Breed.
            const string text = "1|12.5|3600|Fish1=1.3.2:600:120;Fish2=2:0:0";
            var p = PondState.Parse(text);
            Assert.Equal(text, p.Serialize());
            Assert.Equal((12.5f, 3600d, 4), (p.Food, p.Time, p.Total));
            Assert.Equal(new[] { 1, 3, 2 }, p.Kind("Fish1").Sizes);
            Assert.Equal(600, p.Kind("Fish1").Breed);
        }

        [Fact]
        public void ParseDropsWhatItCannotRead()
        {
            // Kinds with no name, no = or no sizes are dropped; in 0.x.2 the x is skipped and 0
            // becomes 1, and bad gives Breed 0.
            var p = PondState.Parse("1|2|10|Fish2=0.x.2:bad;=3;NoEquals;Fish1=:5;Fish0=1");
            Assert.Equal(new[] { "Fish0", "Fish2" }, p.Kinds.Select(k => k.Prefab));
            Assert.Equal(new[] { 1, 2 }, p.Kind("Fish2").Sizes);
            Assert.Equal(0, p.Kind("Fish2").Breed);

            // Food that is not a number, or fewer than four fields, leaves no kinds; an unreadable
            // or null text also gives time −1.
            var bad = PondState.Parse("1|lots|10|Fish1=1");
            Assert.Empty(bad.Kinds);
            Assert.Equal(-1, bad.Time);
            Assert.Empty(PondState.Parse("1|2|3").Kinds);
            Assert.Equal(-1, PondState.Parse(null).Time);
        }
    }
}
