/*
 * Tests for the `FishTables` data and parsers, with no game world booted. They cover cost-string
 * parsing, picking a food's role from its dominant value, a check that each dish is within the
 * best vanilla food of its tier and role, the layout of prime bait recipes, and lookup of a prime
 * bait by prefab or by vanilla bait.
 */
using System.Linq;
using FeelGood.Fishing;
using Xunit;

namespace FeelGood.Tests
{
    public class FishTablesTests
    {
        [Fact]
        public void ParseCostKeepsWellFormedEntriesInOrder()
        {
            // Spaces around names are trimmed ("NeckTail :2"), and the trailing comma adds
            // nothing.
            Assert.Equal(new[] { ("FishingBait", 20), ("NeckTail", 2), ("Honey", 2) },
                FishTables.ParseCost("FishingBait:20, NeckTail :2,Honey:2,"));
            // no colon, two colons, no name, zero, not a number: each skipped; duplicates stay
            Assert.Equal(new[] { ("Honey", 1), ("Honey", 2) },
                FishTables.ParseCost("Honey,Honey:2:3, :2,Honey:0,Honey:x,Honey:1,Honey:2"));
            // A null string parses to an empty result rather than throwing.
            Assert.Empty(FishTables.ParseCost(null));
        }

        [Theory]
        [InlineData(28f, 14f, 85f, FoodRole.Blue)]
        [InlineData(30f, 30f, 30f, FoodRole.Blue)]  // eitr wins its ties
        [InlineData(0f, 0f, 0f, FoodRole.Blue)]
        [InlineData(15f, 45f, 0f, FoodRole.Yellow)]
        [InlineData(30f, 30f, 0f, FoodRole.Red)]    // health and stamina tied: red
        [InlineData(100f, 34f, 5f, FoodRole.Red)]
        public void RoleOfIsTheDominantValue(float health, float stamina, float eitr, FoodRole expected)
        {
            // Ties are settled in order: eitr beats both health and stamina, health beats stamina,
            // and all zeros give Blue.
            Assert.Equal(expected, FishTables.RoleOf(health, stamina, eitr));
        }

        [Fact]
        public void EveryDishHasItsOwnRoleAndIsNeverStrongerThanTheVanillaBest()
        {
            // No two dishes share a key.
            Assert.Equal(FishTables.Dishes.Length, FishTables.Dishes.Select(d => d.Key).Distinct().Count());
            foreach (var d in FishTables.Dishes)
            {
                Assert.True(d.Role == FishTables.RoleOf(d.Health, d.Stamina, d.Eitr), d.Key);
                // The best vanilla food is looked up by tier and role. Its values are health,
                // stamina, eitr, regen and burn time, in that order.
                Assert.True(FishTables.VanillaBest.TryGetValue((d.Tier, d.Role), out float[] best), d.Key);
                Assert.True(d.Health <= best[0] && d.Stamina <= best[1] && d.Eitr <= best[2], d.Key);
                // `best[4]` is multiplied by 60 before it is compared with `BurnTime`.
                Assert.True(d.Regen <= best[3] && d.BurnTime <= best[4] * 60f, d.Key);
                Assert.NotEmpty(FishTables.ParseCost(d.Recipe));
            }
        }

        [Fact]
        public void EveryPrimeBaitStartsWithTwentyOfItsVanillaBait()
        {
            foreach (var b in FishTables.Baits)
                Assert.Equal((b.Vanilla, 20), FishTables.ParseCost(b.Recipe)[0]);
        }

        [Fact]
        public void PrimeBaitIsFoundByItsPrefabOrByTheVanillaBait()
        {
            // `PrimeOf` takes the prime bait's prefab name and `PrimeFor` the vanilla bait's name;
            // the wrong kind of name gives null.
            Assert.Equal("swamp", FishTables.PrimeOf("fg_bait_swamp").Key);
            Assert.Equal("swamp", FishTables.PrimeFor("FishingBaitSwamp").Key);
            Assert.Null(FishTables.PrimeOf("swamp"));
            Assert.Null(FishTables.PrimeFor("fg_bait_swamp"));
        }
    }
}
