/*
 * Tests DiaryWriter.Write, which turns a DiaryDay into diary text from a tone index, a seed and an
 * IDiaryLang. The tests also cover WeatherOf, which names the day's weather. A stub language with
 * a small English and German table stands in for the game, and Day builds the same sample day each
 * time, with an optional death event. The checks pin down determinism for a given seed, tone
 * clamping, whether the death sentence, the closing and the opening are chosen, line layout, and
 * the use of the player's name.
 */
using System.Collections.Generic;
using System.Linq;
using FeelGood.Diary.Core;
using Xunit;

namespace FeelGood.Tests
{
    public class DiaryWriterTests
    {
        // The game's language as the writer sees it: a small table, unknown tokens come back as they are.
        sealed class Lang : IDiaryLang
        {
            /// <summary>
            /// The two tables differ only in the boar and meadows names, so a test can tell which
            /// language was used.
            /// </summary>
            static readonly Dictionary<string, string> En = new Dictionary<string, string>
                { ["$enemy_troll"] = "Troll", ["$enemy_boar"] = "Boar", ["$biome_meadows"] = "Meadows" };
            static readonly Dictionary<string, string> De = new Dictionary<string, string>
                { ["$enemy_troll"] = "Troll", ["$enemy_boar"] = "Wildschwein", ["$biome_meadows"] = "Wiesen" };
            public bool German { get; set; }
            public string PlayerName { get; set; } = "";
            /// <summary>
            /// Any token missing from the table comes back unchanged.
            /// </summary>
            public string Localize(string token) => (German ? De : En).TryGetValue(token, out var s) ? s : token;
        }

        static DiaryDay Day(params string[] death)
        {
            // World "World", uid 42, day 7, with one troll, three boars and a Tree stat of 5.
            var d = new DiaryDay("World", 42, 7);
            d.Add("kill", "$enemy_troll");
            d.Add("kill", "$enemy_boar", 3);
            d.Add("stat", "Tree", 5);
            // The death event gets only the fields passed in; with none, no death is logged.
            if (death.Length > 0) d.Event("death", death);
            return d;
        }

        [Fact]
        public void EveryToneAndLanguageGivesFilledText()
        {
            var d = Day("Fall", "", "", "$biome_meadows");
            foreach (bool german in new[] { false, true })
                for (int tone = 0; tone <= (int)DiaryTone.Terse; tone++)
                {
                    // Every tone from 0 to Terse, in both languages, must give non-blank text with
                    // no { or } left over from unfilled slots.
                    string text = DiaryWriter.Write(d, tone, 5, new Lang { German = german });
                    Assert.False(string.IsNullOrWhiteSpace(text), $"tone {tone}, German {german}");
                    Assert.DoesNotContain("{", text);
                    Assert.DoesNotContain("}", text);
                }
        }

        [Fact]
        public void SameSeedGivesSameTextAndToneIsClamped()
        {
            var d = Day("Fall");
            var l = new Lang();
            // The same day, tone and seed always give the same text.
            Assert.Equal(DiaryWriter.Write(d, 2, 99, l), DiaryWriter.Write(d, 2, 99, l));
            // Tones out of range are clamped: 7 gives the same text as 4, and -1 the same as 0.
            Assert.Equal(DiaryWriter.Write(d, 4, 99, l), DiaryWriter.Write(d, 7, 99, l));
            Assert.Equal(DiaryWriter.Write(d, 0, 99, l), DiaryWriter.Write(d, -1, 99, l));
            // A null day gives empty text.
            Assert.Equal("", DiaryWriter.Write(null, 0, 99, l));
        }

        [Theory]
        [InlineData(false, DiaryTone.Cheerful, "I fell to my death.")]
        [InlineData(false, DiaryTone.Terse, "Fell.")]
        [InlineData(true, DiaryTone.Gloomy, "Ich bin in den Tod gestürzt.")]
        [InlineData(true, DiaryTone.Heroic, "Ich stürzte in den Tod.")]
        [InlineData(true, DiaryTone.Terse, "Abgestürzt.")]
        public void DeathIsToldInTheToneAndLanguage(bool german, DiaryTone tone, string expected)
        {
            string text = DiaryWriter.Write(Day("Fall"), (int)tone, 3, new Lang { German = german });
            Assert.Contains(expected, text);
        }

        [Fact]
        public void DeathNamesTheKiller()
        {
            var l = new Lang();
            // With the "p" marker, the killer is named as a player; a creature token is localized
            // and written as "A Troll".
            Assert.Contains("Bob killed me.", DiaryWriter.Write(Day("EnemyHit", "Bob", "p"), 0, 1, l));
            Assert.Contains("A Troll cut me down.", DiaryWriter.Write(Day("EnemyHit", "$enemy_troll"), 0, 1, l));
            // no killer at all: a fixed sentence rather than an empty slot
            Assert.Contains("I fell in battle.", DiaryWriter.Write(Day("EnemyHit"), 0, 1, l));
            Assert.Contains("Ich fiel im Kampf.", DiaryWriter.Write(Day("EnemyHit"), 1, 1, new Lang { German = true }));
        }

        [Fact]
        public void TerseToneWritesOneSentenceALineAndNoClosing()
        {
            var l = new Lang();
            string terse = DiaryWriter.Write(Day("Fall"), (int)DiaryTone.Terse, 8, l);
            string cheerful = DiaryWriter.Write(Day("Fall"), (int)DiaryTone.Cheerful, 8, l);
            // Terse text has no blank lines, at least 4 lines, and the death on the last line;
            // cheerful text has paragraph breaks.
            Assert.DoesNotContain("\n\n", terse);
            Assert.True(terse.Split('\n').Length >= 4);
            Assert.StartsWith("Fell.", terse.Split('\n').Last());  // the death is last: no closing after it
            Assert.Contains("\n\n", cheerful);
            Assert.NotEqual(terse, cheerful);
        }

        [Theory]
        [InlineData("boss", "Tonight I rest, knowing a great foe is gone.")]
        [InlineData("death", "I will rest and try again tomorrow.")]
        [InlineData("sleep", "I ended the day in bed, tired but content.")]
        public void ClosingFollowsBossThenDeathThenSleep(string what, string expected)
        {
            var d = Day();
            // Sleep is always logged. The death and boss events are added as the case needs, so
            // the closing line shows that boss wins over death and death wins over sleep.
            d.Add("stat", "Sleep");
            if (what != "sleep") d.Event("death", "Fall");
            if (what == "boss") d.Event("boss", "$enemy_eikthyr", "1", "");
            Assert.EndsWith(expected, DiaryWriter.Write(d, (int)DiaryTone.Serious, 4, new Lang()));
        }

        [Fact]
        public void AQuietDayHasOnlyOpeningAndQuietLine()
        {
            // A day with nothing logged opens with one of the tone-0 clear-weather openings and
            // ends with a quiet line.
            string text = DiaryWriter.Write(new DiaryDay("World", 42, 7), 0, 4, new Lang());
            Assert.Contains(DiaryPhrases.Get("open.clear", 0), p => text.StartsWith(p.en));
            Assert.Contains(DiaryPhrases.Get("quiet", 0), p => text.EndsWith(p.en));
        }

        [Fact]
        public void ALaterPartOpensWithTheLaterLine()
        {
            var d = Day();
            d.Part = 1;
            // Even with rain logged, part 1 starts with the later line instead of a weather
            // opening.
            d.Add("wx", "Rain", 100);
            Assert.StartsWith("Later the same day.", DiaryWriter.Write(d, 1, 4, new Lang()));
        }

        [Fact]
        public void MeIsThePlayerNameOrI()
        {
            // close.day of the heroic tone may end "in the saga of {me}."; the name does not change the draws
            int found = 0;
            // Forty seeds are scanned for draws that reach the saga closing; the same seed without
            // a name must put "I" in the same place. The count check makes sure at least one seed
            // was actually tested.
            for (int seed = 0; seed < 40; seed++)
            {
                string named = DiaryWriter.Write(Day(), (int)DiaryTone.Heroic, seed, new Lang { PlayerName = "Ragna" });
                if (!named.Contains("saga of")) continue;
                found++;
                Assert.EndsWith("saga of Ragna.", named);
                Assert.EndsWith("saga of I.", DiaryWriter.Write(Day(), (int)DiaryTone.Heroic, seed, new Lang()));
            }
            Assert.True(found > 0);
        }

        [Theory]
        [InlineData("Snowstorm", "blizzard")]
        [InlineData("Ashrain", "ash")]
        [InlineData("ThunderStorm", "storm")]
        [InlineData("Twilight_Snow", "snow")]
        [InlineData("LightRain", "rain")]
        [InlineData("Misty", "fog")]
        [InlineData("Crypt", "dark")]
        [InlineData("Clear", "clear")]
        public void WeatherOfNamesTheMostFrequentWeather(string wx, string expected)
        {
            var d = new DiaryDay();
            d.Add("wx", "Rain", 1);
            // The given weather, with 5 samples, outweighs Rain's 1, so its name is what gets
            // mapped: LightRain to rain, Crypt to dark.
            d.Add("wx", wx, 5);
            Assert.Equal(expected, DiaryWriter.WeatherOf(d));
        }
    }
}
