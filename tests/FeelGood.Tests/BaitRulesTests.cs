using FeelGood.Fishing;
using Xunit;

namespace FeelGood.Tests
{
    public class BaitRulesTests
    {
        [Theory]
        [InlineData(0.4f, 1.5f, 0.6f)]
        [InlineData(0.6f, 2f, 1f)]    // clamped to 1
        [InlineData(0.6f, -1f, 0f)]   // a negative factor gives 0
        public void BiteChanceIsScaledAndKeptWithin0And1(float chance, float factor, float expected)
        {
            Assert.Equal(expected, BaitRules.BiteChance(chance, factor), 5);
        }

        [Theory]
        [InlineData(0.2f, 2f, 0.4f)]
        [InlineData(0.5f, 2f, 0.9f)]  // never a sure fish
        [InlineData(0.5f, -2f, 0f)]
        public void ComeChanceIsScaledAndCappedAt90Percent(float chance, float factor, float expected)
        {
            Assert.Equal(expected, BaitRules.ComeChance(chance, factor), 5);
        }

        [Theory]
        [InlineData(2, 0.1f, 3)]
        [InlineData(3, 0.1f, 3)]   // never past the maximum
        [InlineData(2, 0.25f, 2)]  // a roll equal to the chance does not step up
        public void BiggerStepsUpOnceUnderTheChance(int quality, float roll, int expected)
        {
            Assert.Equal(expected, BaitRules.Bigger(quality, 3, roll, 0.25f));
        }
    }
}
