using FeelGood.Diary.Core;
using Xunit;

namespace FeelGood.Tests
{
    public class DiaryNounsTests
    {
        sealed class Lang : IDiaryLang
        {
            public bool German { get; set; }
            public string PlayerName => "";
            public string Localize(string token) => token;
        }

        [Fact]
        public void ListJoinsTheNonEmptyPartsInEitherLanguage()
        {
            var en = new Lang();
            var de = new Lang { German = true };
            Assert.Equal("", DiaryNouns.List(en, new string[0]));
            Assert.Equal("a", DiaryNouns.List(en, new[] { "", "a", null }));
            Assert.Equal("a, b and c", DiaryNouns.List(en, new[] { "a", "b", "c" }));
            Assert.Equal("a und b", DiaryNouns.List(de, new[] { "a", "b" }));
            Assert.Equal("a, b and more", DiaryNouns.List(en, new[] { "a", "b" }, true));
            Assert.Equal("anderes", DiaryNouns.List(de, new string[0], true));
        }

        [Fact]
        public void BuildWhatCountsStationsAsWorkshopPieces()
        {
            var d = new DiaryDay();
            d.Add("build", "$piece_workbench");
            d.Add("build", "$piece_tanningrack");
            d.Add("build", "$piece_chair");
            Assert.Equal("workshop pieces and furniture", DiaryNouns.BuildWhat(new Lang(), d));
        }
    }
}
