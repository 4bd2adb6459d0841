/*
 * Holds one day of diary data for a world and turns it to and from a line-based text form.
 * Gameplay code fills it through Add, Max and Event, and reads it back through Get, Sum, Of and
 * HasAnything. WriteTo emits one tab-separated record per line, each starting with a one-letter
 * tag, and Line and Escape do the quoting. Parse splits and unescapes such text into field arrays,
 * and ReadFrom rebuilds a day from them. Counters and Events are the shared state that all of
 * these methods read or fill.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace FeelGood.Diary.Core
{
    /// <summary>
    /// Ein Tagebuch-Tag einer Welt, identifiziert über (WorldUid, Tag, Teil).
    /// </summary>
    public sealed class DiaryDay
    {
        /// <summary>Zähler: Kategorie → (Feld → Summe).</summary>
        public readonly Dictionary<string, Dictionary<string, double>> Counters =
            new Dictionary<string, Dictionary<string, double>>();

        /// <summary>Einzelereignisse in Tagesreihenfolge.</summary>
        public readonly List<DiaryEvent> Events = new List<DiaryEvent>();

        public int Day;
        /// <summary>
        /// Together with Day and WorldUid this makes up Key, so two parts of the same day get
        /// distinct keys, for example "42/7/0" and "42/7/1".
        /// </summary>
        public int Part;

        /// <summary>Ton des Tages, −1 solange noch nicht ermittelt.</summary>
        public int Tone = -1;

        /// <summary>Der erzeugte Text.</summary>
        public string AutoText;

        /// <summary>Der handschriftliche Eintrag des Spielers.</summary>
        public string OwnText;

        /// <summary>Ausdrücklich geschlossen.</summary>
        public bool Closed;

        /// <summary>Die Welt dieses Tages: Name samt UID.</summary>
        public string World = "";
        public long WorldUid;

        /// <summary>Das Seed dieses Tages.</summary>
        public int Seed;

        /// <summary>
        /// ReadFrom starts from this constructor, so any field whose tag is missing from the input
        /// keeps the default shown here, such as Tone staying −1.
        /// </summary>
        public DiaryDay() { }

        public DiaryDay(string world, long uid, int day, int part = 0)
        {
            // A null world name is stored as an empty string, so World is never null when it is
            // set through this constructor.
            World = world ?? "";
            WorldUid = uid;
            Day = day;
            Part = part;
        }

        /// <summary>Schlüssel für Verzeichnis- und Nachschlage-Zwecke.</summary>
        public string Key => WorldUid.ToString(CultureInfo.InvariantCulture) + "/" + Day.ToString(CultureInfo.InvariantCulture) + "/" + Part.ToString(CultureInfo.InvariantCulture);

        // ---------- Schreiben ----------

        /// <summary>cat/key als Summe.</summary>
        public void Add(string cat, string key, double amount = 1)
        {
            // A null or empty category or a null key is silently ignored. Otherwise the amount is
            // added to the current value, with a missing key counting as 0; two calls
            // Add("kill","boar") leave 2.
            if (string.IsNullOrEmpty(cat) || key == null) return;
            Dictionary<string, double> d;
            if (!Counters.TryGetValue(cat, out d)) Counters[cat] = d = new Dictionary<string, double>();
            double v; d.TryGetValue(key, out v);
            d[key] = v + amount;
        }

        /// <summary>cat/key als Maximum.</summary>
        public void Max(string cat, string key, double value)
        {
            // Only a larger value replaces the stored one. The first value is always stored, even
            // a negative one, so Max("x","k",-5) followed by Max("x","k",-9) leaves −5.
            Dictionary<string, double> d;
            if (!Counters.TryGetValue(cat, out d)) Counters[cat] = d = new Dictionary<string, double>();
            double v;
            if (!d.TryGetValue(key, out v) || value > v) d[key] = value;
        }

        public double Get(string cat, string key)
        {
            Dictionary<string, double> d; double v;
            // A missing category or key gives 0, which looks the same as a stored 0.
            return Counters.TryGetValue(cat, out d) && d.TryGetValue(key, out v) ? v : 0;
        }

        public double Sum(string cat)
        {
            double s = 0;
            Dictionary<string, double> d;
            if (Counters.TryGetValue(cat, out d)) foreach (var v in d.Values) s += v;
            return s;
        }

        static readonly Dictionary<string, double> Empty = new Dictionary<string, double>();

        /// <summary>
        /// For an unknown category it returns one shared empty instance; for a known category it
        /// returns the live inner dictionary, so later Add calls show up through it.
        /// </summary>
        public IReadOnlyDictionary<string, double> Of(string cat)
        {
            Dictionary<string, double> d;
            return Counters.TryGetValue(cat, out d) ? d : Empty;
        }

        public void Event(string cat, params string[] fields)
        {
            Events.Add(new DiaryEvent(cat, fields));
        }

        /// <summary>
        /// Ist an diesem Tag überhaupt etwas passiert.
        /// </summary>
        public bool HasAnything
        {
            get
            {
                // Any event counts as activity. The biome, wx and stat categories do not count by
                // themselves, even when they hold entries.
                if (Events.Count > 0) return true;
                foreach (var kv in Counters)
                    if (kv.Key != "biome" && kv.Key != "wx" && kv.Key != "stat" && kv.Value.Count > 0)
                        return true;
                // Within stat, only more than 200 DistanceTraveled or at least one Build marks the
                // day as active; 200 exactly does not.
                return Get("stat", "DistanceTraveled") > 200 || Get("stat", "Builds") > 0;
            }
        }

        // ---------- Serialisierung ----------
        //
        // Textformat: eine Aufzeichnung je Zeile, Felder durch Tab getrennt,
        // Tab, Zeilenumbruch und Backslash escaped.

        public void WriteTo(StringBuilder sb)
        {
            Line(sb, "w", World);
            Line(sb, "u", WorldUid.ToString(CultureInfo.InvariantCulture));
            Line(sb, "d", Day.ToString(CultureInfo.InvariantCulture));
            Line(sb, "p", Part.ToString(CultureInfo.InvariantCulture));
            Line(sb, "t", Tone.ToString(CultureInfo.InvariantCulture));
            Line(sb, "s", Seed.ToString(CultureInfo.InvariantCulture));
            if (AutoText != null) Line(sb, "a", AutoText);
            if (OwnText != null) Line(sb, "o", OwnText);
            // The x line is written only when Closed is true, and ReadFrom treats a missing line
            // as false.
            if (Closed) Line(sb, "x", "1");
            foreach (var k in Counters)
                foreach (var v in k.Value)
                    Line(sb, "c", k.Key, v.Key, v.Value.ToString("R", CultureInfo.InvariantCulture));
            foreach (var e in Events)
            {
                // An event line has the layout e, category, then the event's own fields in order.
                var f = new string[e.Fields.Length + 2];
                f[0] = "e"; f[1] = e.Cat;
                Array.Copy(e.Fields, 0, f, 2, e.Fields.Length);
                Line(sb, f);
            }
        }

        /// <summary>
        /// Expects the field arrays of a single day, as returned by Parse. Arrays with fewer than
        /// two fields and unknown tags are skipped. A failed integer parse still assigns 0 through
        /// the out parameter, so a bad t value sets Tone to 0, not −1.
        /// </summary>
        public static DiaryDay ReadFrom(IList<string[]> lines)
        {
            var d = new DiaryDay();
            foreach (var f in lines)
            {
                if (f.Length < 2) continue;
                switch (f[0])
                {
                    case "w": d.World = f[1]; break;
                    case "u": long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out d.WorldUid); break;
                    case "d": int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out d.Day); break;
                    case "p": int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out d.Part); break;
                    case "t": int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out d.Tone); break;
                    case "s": int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out d.Seed); break;
                    case "a": d.AutoText = f[1]; break;
                    case "o": d.OwnText = f[1]; break;
                    case "x": d.Closed = f[1] == "1"; break;
                    case "c":
                        double v;
                        if (f.Length >= 4 && double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                            d.Add(f[1], f[2], v);
                        break;
                    case "e":
                        // An e line with only the tag and the category yields an event with no
                        // fields.
                        var ev = new string[f.Length - 2];
                        Array.Copy(f, 2, ev, 0, ev.Length);
                        d.Events.Add(new DiaryEvent(f[1], ev));
                        break;
                }
            }
            return d;
        }

        internal static void Line(StringBuilder sb, params string[] fields)
        {
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0) sb.Append('\t');
                // A null field is written as an empty string, so on reading it comes back as ""
                // and not null.
                Escape(sb, fields[i] ?? "");
            }
            sb.Append('\n');
        }

        /// <summary>
        /// Carriage returns are dropped rather than escaped, so CRLF text comes back with LF only.
        /// </summary>
        static void Escape(StringBuilder sb, string s)
        {
            foreach (char c in s)
                if (c == '\t') sb.Append("\\t");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\\') sb.Append("\\\\");
                else if (c != '\r') sb.Append(c);
        }

        internal static List<string[]> Parse(string text)
        {
            var lines = new List<string[]>();
            if (string.IsNullOrEmpty(text)) return lines;
            var cur = new List<string>();
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char n = text[++i];
                    // A backslash followed by any character other than t or n yields that
                    // character itself, which is how \\ turns back into one backslash. A backslash
                    // that is the last character of the text falls through and is kept as is.
                    sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n);
                }
                else if (c == '\t') { cur.Add(sb.ToString()); sb.Clear(); }
                else if (c == '\n') { cur.Add(sb.ToString()); sb.Clear(); lines.Add(cur.ToArray()); cur.Clear(); }
                else sb.Append(c);
            }
            // A last line without a trailing newline is still returned. An empty line gives a
            // one-element array, which ReadFrom then skips.
            if (sb.Length > 0 || cur.Count > 0) { cur.Add(sb.ToString()); lines.Add(cur.ToArray()); }
            return lines;
        }
    }

    /// <summary>Einzelereignis mit Kategorie und Feldern.</summary>
    public sealed class DiaryEvent
    {
        public readonly string Cat;
        public readonly string[] Fields;

        public DiaryEvent(string cat, string[] fields)
        {
            Cat = cat;
            // A null field array is replaced by an empty one, so Fields.Length is always safe to
            // read.
            Fields = fields ?? new string[0];
        }

        /// <summary>
        /// Indexes past the end of Fields return "" instead of throwing.
        /// </summary>
        public string F(int i) { return i < Fields.Length ? Fields[i] : ""; }
    }
}
