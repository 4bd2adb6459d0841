/*
 * Models one tank's fish and shared food as plain data, moves it forward in fixed time slices, and
 * round-trips it through a compact text form. Add and Feed fill the tank within capacity and the
 * food cap, and Take removes the biggest fish. Advance turns elapsed clock time into births and
 * growth paid from Food. Add and Parse keep Kinds in ordinal prefab order, which fixes the order
 * kinds are served in and which kind Take picks on a tie. An Advance whose clock runs backwards
 * re-anchors Time instead of simulating.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FeelGood.Fishing
{
    /// <summary>What one Advance brought: fish born, fish grown, and whether food ran short.</summary>
    public struct PondEvents
    {
        public int Born;
        public int Grown;
        public bool Hungry;
    }

    /// <summary>
    /// The contents of a fish tank. Deterministic: time only comes in through
    /// <see cref="Advance"/>'s now parameter.
    /// </summary>
    public sealed class PondState
    {
        public const int Version = 1;

        public List<PondKind> Kinds = new List<PondKind>();

        /// <summary>Total food the tank holds, shared between all kinds.</summary>
        public float Food = 0f;

        /// <summary>Clock of the last advance, negative until the first advance
        /// anchors it.</summary>
        public double Time = -1;

        public int Total
        {
            // Recomputed on every read. Inside Advance it already sees births from kinds handled
            // earlier in the same slice, so those births count against capacity for later kinds.
            get { int n = 0; foreach (var k in Kinds) n += k.Count; return n; }
        }

        public PondKind Kind(string prefab)
        {
            return Kinds.FirstOrDefault(k => k.Prefab == prefab);
        }

        public int CountOf(string prefab)
        {
            var k = Kind(prefab);
            return k == null ? 0 : k.Count;
        }

        public bool HasRoom(PondSettings s)
        {
            return Total < s.Capacity;
        }

        public bool Add(string prefab, int size, PondSettings s)
        {
            if (string.IsNullOrEmpty(prefab) || !HasRoom(s)) return false;
            var k = Kind(prefab);
            if (k == null) { k = new PondKind { Prefab = prefab }; Kinds.Add(k); Kinds.Sort((a, b) => string.CompareOrdinal(a.Prefab, b.Prefab)); }
            // Sizes below 1 are stored as 1. Sizes above MaxSize are kept as given and never grow.
            k.Sizes.Add(Math.Max(1, size));
            return true;
        }

        /// <summary>Adds food units only while they fit under the cap, so feeding
        /// a full tank wastes nothing. Returns how many were used.</summary>
        public int Feed(int units, float each, PondSettings s)
        {
            int n = 0;
            // The 0.0001 slack lets float sums reach the cap exactly. With FoodCap 30, Food 28.5
            // and each 1, one unit fits (29.5), but the next would make 30.5, so Feed returns 1.
            while (n < units && Food + each <= s.FoodCap + 0.0001f) { Food += each; n++; }
            return n;
        }

        /// <summary>Takes the biggest fish of the most numerous kind; with keepPair a
        /// kind keeps at least two. Null when there is nothing to take.</summary>
        public (string prefab, int size)? Take(bool keepPair, string only = null)
        {
            PondKind prefer = null;
            foreach (var k in Kinds)
            {
                if (only != null && k.Prefab != only) continue;
                if (k.Count == 0) continue;
                if (keepPair && k.Count <= 2) continue;
                // The comparison is strictly greater, so among kinds of equal count the first in
                // sorted order is taken. With keepPair, a kind of three can give a fish but a kind
                // of two cannot.
                if (prefer == null || k.Count > prefer.Count) prefer = k;
            }
            if (prefer == null) return null;
            int bi = 0;
            // Finds the first index of the largest size, so for sizes [1, 3, 3] index 1 is
            // removed, leaving [1, 3].
            for (int i = 1; i < prefer.Sizes.Count; i++) if (prefer.Sizes[i] > prefer.Sizes[bi]) bi = i;
            int size = prefer.Sizes[bi];
            prefer.Sizes.RemoveAt(bi);
            if (prefer.Count == 0) Kinds.Remove(prefer);
            else if (prefer.Count < 2) prefer.Breed = 0;  // the mate is gone, the count restarts
            return (prefer.Prefab, size);
        }

        /// <summary>
        /// Runs the tank forward in steps of <c>Step</c> seconds: pairs advance the
        /// breeding clock, fish below the maximum size advance the growing clock, and a
        /// birth or a growth happens only when the food to pay it is there. Bounded to
        /// <c>MaxCatchUp</c>.
        /// </summary>
        public PondEvents Advance(double now, PondSettings s)
        {
            var events = new PondEvents();
            // The first clock read only anchors the clock, so the time before it
            // never lands in the first advance.
            if (Time < 0 || now < Time) { Time = now; return events; }
            // Catch-up is capped and Time jumps to now, so any time beyond MaxCatchUp is lost.
            // Twenty hours away (72000 s) runs only 54000 s, sliced into Step-long pieces with a
            // shorter last one: 100 s at Step 30 runs 30, 30, 30 and 10.
            double left = Math.Min(now - Time, s.MaxCatchUp);
            Time = now;
            while (left > 1e-6)
            {
                double step = Math.Min(left, s.Step);
                left -= step;
                foreach (var k in Kinds)
                {
                    /* Pairing uses the fish there are, at most MaxPairs pairs per kind. */
                    int pairs = Math.Min(k.Count / 2, Math.Max(1, s.MaxPairs));
                    // A full tank freezes Breed where it is rather than clearing it. Breed is
                    // reset to 0 only for a kind with fewer than two fish.
                    if (pairs > 0 && Total < s.Capacity)
                    {
                        // Three pairs in a 30 s slice add 90, so with BreedSeconds 1800 a birth
                        // comes after 20 slices, which is 600 s of clock.
                        k.Breed += step * pairs;
                        if (k.Breed >= s.BreedSeconds)
                        {
                            // Without food, Breed is pinned at BreedSeconds and Hungry is set. The
                            // birth then fires in the first slice after feeding, and waiting
                            // longer stores no extra births.
                            if (Food + 0.0001f >= s.BirthFood)
                            {
                                k.Sizes.Add(1);
                                Food = Math.Max(0, Food - s.BirthFood);
                                k.Breed -= s.BreedSeconds;
                                events.Born++;
                            }
                            else { k.Breed = s.BreedSeconds; events.Hungry = true; }
                        }
                    }
                    else if (pairs == 0) k.Breed = 0;

                    int small = k.Sizes.Count(z => z < s.MaxSize);
                    if (small > 0)
                    {
                        k.Grow += step * small;
                        if (k.Grow >= s.GrowSeconds)
                        {
                            // Birth and growth draw on the same Food, birth first within a kind.
                            // When food runs short, kinds earlier in sorted order are served
                            // first.
                            if (Food + 0.0001f >= s.GrowFood)
                            {
                                int best = -1;
                                // Grows the smallest undersized fish, taking the first index on
                                // ties. Sizes [2, 1, 1, 3] with MaxSize 3 become [2, 2, 1, 3].
                                for (int i = 0; i < k.Sizes.Count; i++) if (k.Sizes[i] < s.MaxSize && (best < 0 || k.Sizes[i] < k.Sizes[best])) best = i;
                                k.Sizes[best]++;
                                Food = Math.Max(0, Food - s.GrowFood);
                                k.Grow -= s.GrowSeconds;
                                events.Grown++;
                            }
                            else { k.Grow = s.GrowSeconds; events.Hungry = true; }
                        }
                    }
                    else k.Grow = 0;
                }
            }
            return events;
        }

        /// <summary>Seconds until the kind next finishes a mating, -1 when it can't
        /// (lone fish, or no capacity).</summary>
        public double NextBirthIn(PondKind k, PondSettings s)
        {
            int pairs = Math.Min(k.Count / 2, Math.Max(1, s.MaxPairs));
            if (pairs == 0 || Total >= s.Capacity) return -1;
            // Food is not considered, so a hungry kind with Breed pinned at BreedSeconds reports
            // 0. Two pairs with Breed at 600 of 1800 give 600 s.
            return Math.Max(0, (s.BreedSeconds - k.Breed) / pairs);
        }

        public string Serialize()
        {
            var b = new StringBuilder();
            // The text reads Version|Food|Time|kinds, with kinds written as
            // prefab=sizes:breed:grow and joined by ';', for example
            // "1|12.5|3600|Fish1=1.3.2:600:120". Invariant culture keeps '.' as the decimal mark.
            // Food and Time keep three decimals and Breed and Grow two, so finer fractions are
            // rounded away. A prefab containing '|', ';' or '=' would not split back correctly in
            // Parse.
            b.Append(Version).Append('|').Append(Food.ToString("0.###", CultureInfo.InvariantCulture))
             .Append('|').Append(Time.ToString("0.###", CultureInfo.InvariantCulture)).Append('|');
            for (int i = 0; i < Kinds.Count; i++)
            {
                var k = Kinds[i];
                if (i > 0) b.Append(';');
                b.Append(k.Prefab).Append('=').Append(string.Join(".", k.Sizes))
                    .Append(':').Append(k.Breed.ToString("0.##", CultureInfo.InvariantCulture))
                    .Append(':').Append(k.Grow.ToString("0.##", CultureInfo.InvariantCulture));
            }
            return b.ToString();
        }

        /// <summary>Unreadable parts vanish; never throws into the caller.</summary>
        public static PondState Parse(string text)
        {
            var p = new PondState();
            // Null or empty text gives an empty tank with Time -1, so the next Advance only
            // anchors the clock.
            if (string.IsNullOrEmpty(text)) return p;
            try
            {
                var parts = text.Split('|');
                if (parts.Length < 4) return p;
                // A bad Food or Time value throws, and the catch returns a fresh empty state,
                // discarding every kind.
                p.Food = float.Parse(parts[1], CultureInfo.InvariantCulture);
                p.Time = double.Parse(parts[2], CultureInfo.InvariantCulture);
                foreach (var rec in parts[3].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int e = rec.IndexOf('=');
                    // Records with no '=' or an empty prefab are skipped. Unparseable size tokens
                    // are dropped, and sizes below 1 read as 1.
                    if (e <= 0) continue;
                    var f = rec.Substring(e + 1).Split(':');
                    var k = new PondKind { Prefab = rec.Substring(0, e) };
                    foreach (var s in f[0].Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
                        { int n; if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) k.Sizes.Add(Math.Max(1, n)); }
                    // A failed TryParse leaves Breed or Grow at 0, and a missing field keeps 0.
                    if (f.Length > 1) double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out k.Breed);
                    if (f.Length > 2) double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out k.Grow);
                    // Kinds with no readable sizes are dropped. Duplicate prefab records stay as
                    // separate kinds, and Kind finds the first of them.
                    if (k.Count > 0) p.Kinds.Add(k);
                }
                p.Kinds.Sort((a, b) => string.CompareOrdinal(a.Prefab, b.Prefab));
            }
            catch (Exception) { return new PondState(); }
            return p;
        }
    }
}
