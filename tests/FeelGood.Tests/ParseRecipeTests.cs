/*
 * Checks that Pieces.ParseRecipe keeps the valid entries of a recipe string and writes one warning
 * for each bad one.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Xunit;

namespace FeelGood.Tests
{
    public class ParseRecipeTests
    {
        [Fact]
        public void BadEntriesAreSkippedWithOneWarningEach()
        {
            // Log is set only in the plugin's Awake.
            if (FeelGoodPlugin.Log == null)
                typeof(FeelGoodPlugin).GetProperty(nameof(FeelGoodPlugin.Log)).SetValue(null, new ManualLogSource("test"));
            // Console output is captured in a StringWriter to count the warnings, and restored in
            // finally even if an assertion fails.
            var console = System.Console.Out;
            var lines = new StringWriter();
            System.Console.SetOut(lines);
            try
            {
                // The four warnings come from Stone:x, a:b:c, :3 and Flint:0; the empty entry
                // between ;; is skipped without one, and spaces around Iron and 2 are trimmed.
                var list = Pieces.ParseRecipe("Wood:10;;Stone:x, Iron : 2 ,a:b:c,:3,Flint:0", "t");
                Assert.Equal(new[] { ("Wood", 10), ("Iron", 2) }, list.Select(r => (r.Item, r.Amount)));
                Assert.All(list, r => Assert.True(r.Recover && r.AmountPerLevel == 0));
                Assert.Equal(4, Regex.Matches(lines.ToString(), "Ignoring invalid recipe entry").Count);
            }
            finally { System.Console.SetOut(console); }
            // A string of only whitespace yields an empty list.
            Assert.Empty(Pieces.ParseRecipe(" ", "t"));
        }
    }
}
