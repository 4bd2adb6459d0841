/*
 * Tests DiaryStore's serialized form of diary days and entries. WriteDays and WriteEntries pack a
 * list into one string, ReadDays and ReadEntries rebuild it, and Pack, Unpack and Clean are
 * checked directly. Before packing, records are lines of tab-separated fields, as the raw text in
 * ReadingSkipsWhatItCannotUse shows, so tabs, backslashes and line breaks in values are the risky
 * cases. The tests also cover DiaryDay's counters and its HasAnything rule.
 */
using System.Collections.Generic;
using FeelGood.Diary.Core;
using Xunit;

namespace FeelGood.Tests
{
    public class DiaryStoreTests
    {
        [Fact]
        public void DaysRoundTripWithEveryField()
        {
            // The world name, the text and an event field hold tabs, a backslash and CRLF, the
            // characters that would collide with the record format.
            var d = new DiaryDay("Mid\tgard", 42, 7, 1) { Tone = 3, Seed = -5, AutoText = "a\\b\r\nc", OwnText = "mine", Closed = true };
            d.Add("kill", "$enemy_boar", 2.5);
            d.Event("death", "Fall", "", "x\ty");
            // A default-built day checks that defaults come back as they were: Tone -1, not
            // closed, AutoText null.
            var empty = new DiaryDay();

            var back = DiaryStore.ReadDays(DiaryStore.WriteDays(new List<DiaryDay> { d, empty }));

            Assert.Equal(2, back.Count);
            var r = back[0];
            Assert.Equal(("Mid\tgard", 42L, 7, 1, 3, -5), (r.World, r.WorldUid, r.Day, r.Part, r.Tone, r.Seed));
            Assert.Equal("a\\b\nc", r.AutoText);  // a carriage return is dropped
            Assert.Equal("mine", r.OwnText);
            Assert.True(r.Closed);
            // Counter values keep fractions such as 2.5.
            Assert.Equal(2.5, r.Get("kill", "$enemy_boar"));
            Assert.Equal("death", r.Events[0].Cat);
            // An empty field and a field containing a tab both survive, in their original order.
            Assert.Equal(new[] { "Fall", "", "x\ty" }, r.Events[0].Fields);
            Assert.Equal((-1, false, null), (back[1].Tone, back[1].Closed, back[1].AutoText));
        }

        [Fact]
        public void EntriesRoundTripAndNullFieldsFallBack()
        {
            // Written lies beyond the int range, so the round trip must keep all 64 bits.
            var a = new DiaryEntry { Day = 3, Part = 1, World = "W", Kind = DiaryEntry.KindOwn, Tone = -2, Written = 1234567890123L, Text = "line\none" };
            var b = new DiaryEntry { World = null, Kind = null, Text = null };

            var back = DiaryStore.ReadEntries(DiaryStore.WriteEntries(new List<DiaryEntry> { a, b }));

            Assert.Equal(2, back.Count);
            // KindOwn reads back as "o".
            Assert.Equal((3, 1, "W", "o", -2, 1234567890123L, "line\none"),
                (back[0].Day, back[0].Part, back[0].World, back[0].Kind, back[0].Tone, back[0].Written, back[0].Text));
            // On reading, a null World or Text becomes "" and a null Kind becomes KindAuto.
            Assert.Equal(("", DiaryEntry.KindAuto, ""), (back[1].World, back[1].Kind, back[1].Text));
        }

        [Fact]
        public void DamagedTextReadsAsNothing()
        {
            // Text that cannot be decoded yields an empty list rather than an exception.
            Assert.Empty(DiaryStore.ReadDays("not base64!"));
            string packed = DiaryStore.WriteEntries(new List<DiaryEntry> { new DiaryEntry { Text = "x" } });
            // Cutting the packed text in half drops everything; no partial list is returned.
            Assert.Empty(DiaryStore.ReadEntries(packed.Substring(0, packed.Length / 2)));
            Assert.Empty(DiaryStore.ReadDays(DiaryStore.WriteDays(new List<DiaryDay>())));
            Assert.Equal("", DiaryStore.Pack(""));
            Assert.Equal("", DiaryStore.Unpack(null));
        }

        [Fact]
        public void ReadingSkipsWhatItCannotUse()
        {
            // a record with a bad number keeps the entry (as 0), a short or foreign record is dropped
            string text = "v\t1\ne\tx\t0\tW\ta\t0\t0\tT\ne\t1\t2\nz\t1\t2\t3\t4\t5\t6\t7\n";
            // The header is followed by three records. The first "e" record has "x" as its day,
            // which reads as 0 and is kept. The three-field "e" record is too short, and the "z"
            // record is unknown, so both are dropped.
            var entries = DiaryStore.ReadEntries(DiaryStore.Pack(text));
            Assert.Single(entries);
            Assert.Equal((0, "T"), (entries[0].Day, entries[0].Text));

            // The tone "bad" reads as 0, the counter whose number "nan?" does not parse adds
            // nothing, and an event with only its category has no fields.
            var day = DiaryStore.ReadDays(DiaryStore.Pack("v\t1\n~\nt\tbad\nc\tk\tf\tnan?\nq\tz\ne\tboss\n"))[0];
            Assert.Equal(0, day.Tone);
            Assert.Empty(day.Counters);
            Assert.Empty(day.Events[0].Fields);
        }

        [Fact]
        public void CleanKeepsNewlinesTurnsTabsAndCuts()
        {
            // Leading spaces are trimmed, the tab becomes a space, and the cut to 2 leaves "a b"
            // as "a ".
            Assert.Equal("a ", DiaryStore.Clean("  a\tb\n", 2));
            // The control character and \r are removed, the tab becomes a space, the trailing
            // space and newline are trimmed, and the inner newline stays.
            Assert.Equal("x y\nz", DiaryStore.Clean("\u0001x\ty\r\nz \n", 100));
            Assert.Equal("", DiaryStore.Clean(null, 5));
        }

        [Fact]
        public void DayCountersAddAndKeepTheMaximum()
        {
            var d = new DiaryDay();
            // Add without an amount adds 1, so two calls give 2.
            d.Add("kill", "boar");
            d.Add("kill", "boar");
            // A null category or key is ignored.
            d.Add(null, "x");
            d.Add("kill", null);
            // Max keeps the largest value seen: -5, then -9, then 2 leaves 2.
            d.Max("x", "k", -5);
            d.Max("x", "k", -9);
            d.Max("x", "k", 2);
            Assert.Equal(2, d.Get("kill", "boar"));
            Assert.Equal(2, d.Sum("kill"));
            Assert.Equal(2, d.Get("x", "k"));
            Assert.Equal(0, d.Get("none", "k"));
        }

        [Fact]
        public void HasAnythingIgnoresSamplingButNotActivity()
        {
            var d = new DiaryDay();
            // Biome and weather samples never count, and distance travelled counts only above a
            // threshold: 200 alone is not enough, 201 is.
            d.Add("biome", "$biome_meadows", 500);
            d.Add("wx", "Rain", 500);
            d.Add("stat", "DistanceTraveled", 200);
            Assert.False(d.HasAnything);
            d.Add("stat", "DistanceTraveled", 1);
            Assert.True(d.HasAnything);

            var built = new DiaryDay();
            // A build, a pickup counter or any event makes the day count.
            built.Add("stat", "Builds");
            Assert.True(built.HasAnything);
            var counted = new DiaryDay();
            counted.Add("pick", "$item_wood");
            Assert.True(counted.HasAnything);
            var evented = new DiaryDay();
            evented.Event("raid");
            Assert.True(evented.HasAnything);
        }
    }
}
