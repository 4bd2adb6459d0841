/*
 * Turns diary entries and diary days into one gzip-compressed, base64-encoded string and back.
 * WriteEntries and WriteDays build record lines through DiaryDay.Line under a leading "v" version
 * line, then Pack them. ReadEntries and ReadDays Unpack the string and walk the field arrays
 * returned by DiaryDay.Parse. Because Unpack turns any decoding failure into an empty string,
 * damaged stored text reads back as an empty list rather than an exception. Clean is separate and
 * tidies typed text before it is stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace FeelGood.Diary.Core
{
    /// <summary>
    /// One diary entry.
    /// </summary>
    public sealed class DiaryEntry
    {
        public const string KindAuto = "a";
        public const string KindOwn = "o";

        /// <summary>The in-game day the entry belongs to.</summary>
        public int Day;
        /// <summary>Which part of that day.</summary>
        public int Part;
        /// <summary>The world where it happened.</summary>
        public string World = "";
        /// <summary>`a` — written automatically. `o` — written by the player.</summary>
        public string Kind = KindAuto;
        /// <summary>The mood of the entry, signed. Zero is neutral.</summary>
        public int Tone;
        /// <summary>When it was written.</summary>
        public long Written;
        /// <summary>The entry's text.</summary>
        public string Text = "";
    }

    /// <summary>
    /// The diary's storage format: records written as lines under a version line, then
    /// compressed and base64-encoded.
    /// </summary>
    public static class DiaryStore
    {
        public const int Version = 1;

        /// <summary>Packs the entries, one <c>e</c> line each.</summary>
        public static string WriteEntries(IList<DiaryEntry> entries)
        {
            var sb = new StringBuilder();
            // Both readers pass over this version line: it is not an eight-field "e" record, and
            // it comes before the first "~" marker.
            DiaryDay.Line(sb, "v", Version.ToString(CultureInfo.InvariantCulture));
            foreach (var e in entries)
            {
                // Null fields fall back to defaults, so every record has exactly eight fields (the
                // tag plus seven values), matching the length check in ReadEntries.
                DiaryDay.Line(sb, "e",
                    e.Day.ToString(CultureInfo.InvariantCulture),
                    e.Part.ToString(CultureInfo.InvariantCulture),
                    e.World ?? "",
                    e.Kind ?? DiaryEntry.KindAuto,
                    e.Tone.ToString(CultureInfo.InvariantCulture),
                    e.Written.ToString(CultureInfo.InvariantCulture),
                    e.Text ?? "");
            }
            return Pack(sb.ToString());
        }

        public static List<DiaryEntry> ReadEntries(string packed)
        {
            var list = new List<DiaryEntry>();
            foreach (var f in DiaryDay.Parse(Unpack(packed)))
            {
                // Lines with fewer than eight fields or another tag are skipped. Fields beyond the
                // eighth are ignored.
                if (f.Length < 8 || f[0] != "e") continue;
                var e = new DiaryEntry();
                // A failed TryParse still sets the out field to 0, so an unreadable day such as
                // "x" reads back as day 0 instead of dropping the entry.
                int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Day);
                int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Part);
                e.World = f[3];
                // Kind is taken as stored and is not checked against KindAuto or KindOwn.
                e.Kind = f[4];
                int.TryParse(f[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Tone);
                long.TryParse(f[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Written);
                e.Text = f[7];
                list.Add(e);
            }
            return list;
        }

        /// <summary>
        /// Packs the days. A day opens on a <c>~</c> line and its lines follow it down to the
        /// next one.
        /// </summary>
        public static string WriteDays(IList<DiaryDay> days)
        {
            var sb = new StringBuilder();
            DiaryDay.Line(sb, "v", Version.ToString(CultureInfo.InvariantCulture));
            foreach (var d in days)
            {
                // Every day gets its own marker, even one that writes no lines, so the number of
                // days survives a round trip.
                DiaryDay.Line(sb, "~");
                d.WriteTo(sb);
            }
            return Pack(sb.ToString());
        }

        public static List<DiaryDay> ReadDays(string packed)
        {
            var days = new List<DiaryDay>();
            // Stays null until the first marker, so any lines before it, such as the version line,
            // are dropped.
            List<string[]> open = null;

            foreach (var f in DiaryDay.Parse(Unpack(packed)))
            {
                bool marker = f.Length == 1 && f[0] == "~";
                if (marker)
                {
                    // A marker closes the day collected so far and starts a new one.
                    if (open != null) days.Add(DiaryDay.ReadFrom(open));
                    open = new List<string[]>();
                    continue;
                }
                if (open != null) open.Add(f);
            }

            // The last day has no marker after it, so it is closed here.
            if (open != null) days.Add(DiaryDay.ReadFrom(open));
            return days;
        }

        /// <summary>
        /// Packs the text: UTF-8, gzip, then base64.
        /// </summary>
        public static string Pack(string text)
        {
            // Empty text packs to "", and Unpack maps "" back to "", so an empty diary round-trips
            // without touching gzip.
            if (string.IsNullOrEmpty(text)) return "";
            byte[] raw = Encoding.UTF8.GetBytes(text);
            using (var ms = new MemoryStream())
            {
                // leaveOpen is true, so disposing the gzip stream flushes its trailer into ms
                // without closing it. ToArray then reads the complete compressed data.
                using (var gz = new GZipStream(ms, CompressionMode.Compress, true))
                    gz.Write(raw, 0, raw.Length);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public static string Unpack(string packed)
        {
            if (string.IsNullOrEmpty(packed)) return "";
            try
            {
                byte[] raw = Convert.FromBase64String(packed);
                using (var ms = new MemoryStream(raw))
                using (var gz = new GZipStream(ms, CompressionMode.Decompress))
                using (var outp = new MemoryStream())
                {
                    gz.CopyTo(outp);
                    return Encoding.UTF8.GetString(outp.ToArray());
                }
            }
            catch (Exception)
            {
                // Malformed or cut-short input reads as empty rather than throwing.
                return "";
            }
        }

        /// <summary>
        /// Keeps newlines, turns tabs into spaces, drops other control characters, trims, and
        /// cuts the result to at most <paramref name="max"/> characters.
        /// </summary>
        public static string Clean(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c == '\n') sb.Append('\n');
                else if (c == '\t') sb.Append(' ');
                else if (!char.IsControl(c)) sb.Append(c);
            }
            // Trimming happens after filtering, so newlines and spaces left at either end are
            // removed too.
            string s = sb.ToString().Trim();
            // Worked example with max 2: "  a\tb\n" filters to "  a b\n", trims to "a b", and is
            // cut to "a ".
            return s.Length <= max ? s : s.Substring(0, max);
        }
    }
}
