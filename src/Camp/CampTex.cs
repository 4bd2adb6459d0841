/*
 * Generates the camp set's textures on the CPU at runtime. Each public getter fills a pixel array
 * from a per-material pixel function and uploads it as an RGBA32, mipmapped, repeating texture;
 * most getters cache that texture in a static field and return the same instance afterwards. Trim
 * and Fur build a fresh texture on every call. All pixel functions draw on one deterministic
 * chain, Hash to Noise to Fbm, plus the shared Weave thread pattern, so the same seeds give the
 * same images every run.
 */
using System;
using UnityEngine;

namespace FeelGood.Camp
{
    // Runtime textures for the camp set.
    internal static class CampTex
    {
        /// <summary>
        /// Tile edge in pixels. The pixel functions also multiply UV distances by it to measure
        /// hems and seams in pixels, even for the smaller Trim and Rope textures.
        /// </summary>
        const int Size = 256;

        /// <summary>
        /// Null until first requested. Unity's == null also reports a destroyed texture as null, so
        /// a getter rebuilds the texture in that case.
        /// </summary>
        static Texture2D _hide, _linen, _stripes, _rope, _lining, _awnLining;

        public static Texture2D AwningLining()
        {
            return _awnLining != null ? _awnLining : _awnLining = Make("awninglining", Size, Size, AwningLiningPixel);
        }

        static Color AwningLiningPixel(float u, float v, int x, int y)
        {
            Color c = new Color(0.62f, 0.45f, 0.26f);
            // Frac(u * 2) repeats twice across the tile, so this is the pixel distance to the
            // nearest of u = 0, 0.5 or 1. For u = 0.51: Frac(1.02) = 0.02, the minimum is 0.02,
            // and 0.02 × 128 = 2.56 px, which falls inside the stitch band below.
            float edgePx = Mathf.Min(Frac(u * 2f), 1f - Frac(u * 2f)) * Size * 0.5f;
            float weave = Weave(x, y) * (0.95f + 0.12f * Fbm(u, v, 3, 3, 61));
            if (edgePx < 1.2f) weave *= 0.62f;
            c *= weave;
            if (edgePx > 2.2f && edgePx < 3.6f && Mod(y, 9) < 4) c = Color.Lerp(c, new Color(0.85f, 0.74f, 0.52f), 0.7f);
            c.a = 1f;
            return c;
        }

        public static Texture2D Hide()
        {
            return _hide != null ? _hide : _hide = Make("hide", Size, Size, HidePixel);
        }

        public static Texture2D Linen(bool stripes)
        {
            // Plain and striped linen are cached separately, because the lambda's captured flag
            // changes every pixel.
            if (!stripes)
                return _linen != null ? _linen : _linen = Make("linen", Size, Size, (u, v, x, y) => LinenPixel(u, v, x, y, false));
            return _stripes != null ? _stripes : _stripes = Make("stripes", Size, Size, (u, v, x, y) => LinenPixel(u, v, x, y, true));
        }

        public static Texture2D Trim(Color main, Color border)
        {
            // Not cached: each call allocates a new texture, half as tall as it is wide, even when
            // the colours repeat.
            return Make("trim", Size, Size / 2, (u, v, x, y) => TrimPixel(u, v, x, y, main, border));
        }

        public static Texture2D Rope()
        {
            // Only 64 px square. RopePixel works purely from UV, so the pattern does not depend on
            // resolution.
            return _rope != null ? _rope : _rope = Make("rope", 64, 64, RopePixel);
        }

        // The inside of the roof: a plain weave with darker stitched hems.
        public static Texture2D Lining()
        {
            return _lining != null ? _lining : _lining = Make("lining", Size, Size, LiningPixel);
        }

        static Color LiningPixel(float u, float v, int x, int y)
        {
            Color c = new Color(0.76f, 0.69f, 0.54f);
            float edgePx = Mathf.Min(Frac(u * 2f), 1f - Frac(u * 2f)) * Size * 0.5f;

            float weave = Weave(x, y) * (0.95f + 0.10f * Fbm(u, v, 3, 3, 51));
            if (edgePx < 1f) weave *= 0.7f; // the hem turn is shadowed
            c *= weave;

            // Same dashed stitch band as the awning lining, but pulled toward dark brown instead
            // of a light thread colour.
            if (edgePx > 2f && edgePx < 3.4f && Mod(y, 9) < 4)
                c = Color.Lerp(c, new Color(0.45f, 0.3f, 0.18f), 0.7f);

            c.a = 1f;
            return c;
        }

        // A fur tile: fine dark underfur with a scatter of varied tufts
        // leaning through it.
        public static Texture2D Fur(string name, Color under, Color tip, int seed)
        {
            // Fur does not go through Make, because the tufts are drawn as a second pass over the
            // finished base layer.
            var px = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                float u = (x + 0.5f) / Size, v = (y + 0.5f) / Size;
                // Dark and dense at the roots: the pelt's ground colour.
                Color c = under * (0.88f + 0.26f * Fbm(u, v, 5, 3, seed));
                c.a = 1f;
                px[y * Size + x] = c;
            }
            // The tufts, placed apart from the base fur so they keep their own colour.
            for (int t = 0; t < 4200; t++)
            {
                // Each tuft reads its own hash channels 1–5 from (t, channel, seed), so its start,
                // length, lean and colour are independent yet repeatable. Hash can return exactly
                // 1, so len runs from 7 to 18.
                float sx = Hash(t, 1, seed) * Size, sy = Hash(t, 2, seed) * Size;
                int len = 7 + (int)(Hash(t, 3, seed) * 11f);
                float u = sx / Size, v = sy / Size;
                // Sideways pixels moved per row. The low-frequency Noise makes neighbouring tufts
                // lean alike (±0.55), and the per-tuft hash adds up to ±0.175.
                float lean = (Noise(u, v, 8, seed + 5) - 0.5f) * 1.1f + (Hash(t, 4, seed) - 0.5f) * 0.35f;
                float col = 0.82f + 0.4f * Noise(u, v, 11, seed + 9) + (Hash(t, 5, seed) - 0.5f) * 0.3f;
                for (int i = 0; i < len; i++)
                {
                    float f = (float)i / len;
                    // The hair moves down one row per step and across by lean. Mod wraps both
                    // axes, so tufts that cross a tile edge continue on the opposite side.
                    int xx = Mod(Mathf.RoundToInt(sx + lean * i), Size);
                    int yy = Mod(Mathf.RoundToInt(sy) + i, Size);
                    // Each hair runs from the tip colour into the underfur.
                    Color h = Color.Lerp(tip, under, f) * col;
                    h.a = 1f;
                    int p = yy * Size + xx;
                    // Blend weight falls from 0.85 at the tip (f = 0) toward 0.5 at the root.
                    // Where tufts overlap, later ones paint over earlier ones.
                    px[p] = Color.Lerp(px[p], h, 0.85f - 0.35f * f);
                }
            }
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true, false)
            { name = "fg_camp_" + name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear; // nearest reads as mange on a small pelt; the hair pattern absorbs the softness
            tex.anisoLevel = 4;
            tex.SetPixels(px);
            // Builds the mip chain and drops the CPU copy. After this, SetPixels or GetPixels on
            // the texture would fail.
            tex.Apply(true, true);
            return tex;
        }

        static Texture2D Make(string name, int w, int h, Pixel f)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true, false)
            { name = "fg_camp_" + name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = f((x + 0.5f) / w, (y + 0.5f) / h, x, y);
            tex.SetPixels(px);
            tex.Apply(true, true);
            return tex;
        }

        // Deterministic value noise, so the texture never depends on UnityEngine.Random state.
        internal static float Hash(int x, int y, int seed)
        {
            // Unchecked integer mixing wraps on overflow instead of throwing. The low 24 bits are
            // then scaled into [0, 1], with both ends reachable.
            uint h = unchecked((uint)(x * 374761393 + y * 668265263 + seed * 1442695041));
            h = (h ^ (h >> 13)) * 1274126177u;
            return ((h ^ (h >> 16)) & 0xFFFFFF) / (float)0xFFFFFF;
        }

        internal static float Noise(float u, float v, int period, int seed)
        {
            // Value noise on a period × period lattice. The smoothstep (t²(3 − 2t)) removes
            // creases at cell borders.
            float fx = u * period, fy = v * period;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            tx = tx * tx * (3f - 2f * tx);
            ty = ty * ty * (3f - 2f * ty);
            // Lattice indices wrap with Mod, so at u = 1 the index period maps back to 0 and the
            // noise tiles seamlessly.
            int ax = Mod(x0, period), bx = Mod(x0 + 1, period);
            int ay = Mod(y0, period), by = Mod(y0 + 1, period);
            float top = Mathf.Lerp(Hash(ax, ay, seed), Hash(bx, ay, seed), tx);
            float bot = Mathf.Lerp(Hash(ax, by, seed), Hash(bx, by, seed), tx);
            return Mathf.Lerp(top, bot, ty);
        }

        internal static float Fbm(float u, float v, int period, int octaves, int seed)
        {
            float s = 0f, amp = 0.5f, tot = 0f;
            for (int i = 0; i < octaves; i++)
            {
                // Each octave doubles the frequency, halves the weight and shifts the seed by 17.
                // Dividing by the weight total keeps the result in [0, 1]; with 3 octaves that
                // total is 0.5 + 0.25 + 0.125 = 0.875.
                s += Noise(u, v, period, seed + i * 17) * amp;
                tot += amp;
                amp *= 0.5f;
                period *= 2;
            }
            return s / tot;
        }

        /// <summary>
        /// C#'s % keeps the sign of the dividend, so the extra + m fixes negative values. For
        /// example, -1 with m = 256 gives 255.
        /// </summary>
        static int Mod(int a, int m) { return ((a % m) + m) % m; }
        static float Frac(float f) { return f - Mathf.Floor(f); }

        delegate Color Pixel(float u, float v, int x, int y);

        static Color HidePixel(float u, float v, int x, int y)
        {
            Color c = new Color(0.58f, 0.42f, 0.28f);
            float broad = Fbm(u, v, 4, 4, 1);
            float local = 0.92f + 0.14f * broad;
            // Faint dark blotches where the hair has worked through.
            float blotch = Fbm(u, v, 6, 3, 7);
            // Above the 0.64 threshold, darkening grows with blotch: at the maximum of 1 the
            // factor is 1 − 0.36 × 0.35 ≈ 0.87.
            if (blotch > 0.64f) local *= 1f - (blotch - 0.64f) * 0.35f;
            local *= 0.95f + 0.10f * Noise(u, v, 64, 3);

            // Wrinkled folds.
            float fold = Noise(u * 0.5f + v * 0.15f, v, 32, 11);
            if (fold > 0.82f) local *= 1f - (fold - 0.82f) * 0.9f;

            // Slightly curving seams at the tile edges, so they don't run
            // along one straight row of pixels.
            float uu = u + 0.006f * Mathf.Sin(2f * Mathf.PI * (v * 2f + 0.3f));
            float vv = v + 0.006f * Mathf.Sin(2f * Mathf.PI * (u * 2f + 0.7f));
            // This multiplies by Size rather than Size * 0.5, because hide seams sit only at
            // whole-tile edges.
            float dU = Mathf.Min(Frac(uu), 1f - Frac(uu)) * Size; // nearest seam, in pixels
            float dV = Mathf.Min(Frac(vv), 1f - Frac(vv)) * Size;

            float m = Mathf.Min(dU, dV);
            if (m < 0.9f) local *= 0.5f;          // the hard part of the seam mark
            else if (m < 2.3f) local *= 1.06f;    // a crushed, shinier rim
            else if (m < 4f) local *= 0.97f;      // a faint stitch shadow

            // Lacing holes where the seams cross the stitch line.
            bool lace = (dU < 3.6f && Mathf.Abs(Mod(y, 10) - 5) < 1 && dU > 1.3f)
                     || (dV < 3.6f && Mathf.Abs(Mod(x, 10) - 5) < 1 && dV > 1.3f);

            c *= local;
            if (lace) c = Color.Lerp(c, new Color(0.8f, 0.72f, 0.56f), 0.75f);
            c.a = 1f;
            return c;
        }

        // One warp thread and the weft crossing it, with darker gaps between
        // them where the plain weave separates into visible threads.
        static float Weave(int x, int y)
        {
            // The cloth is a checkerboard of 4 × 4 px cells. It assumes non-negative x and y,
            // which Make always supplies.
            int tx = x / 4, ty = y / 4;
            float cx = (x % 4) / 4f + 0.125f, cy = (y % 4) / 4f + 0.125f;
            bool warpOnTop = ((tx + ty) & 1) == 0;
            // Brightness follows a sine across the thread. With cx between 0.125 and 0.875, it
            // ranges from about 0.86 at a cell's edge to nearly 1 at its centre.
            float thread = warpOnTop
                ? 0.78f + 0.22f * Mathf.Sin(Mathf.PI * cx)
                : 0.78f + 0.22f * Mathf.Sin(Mathf.PI * cy);
            // The roughness is hashed per column for warp and per row for weft, so each thread
            // keeps one shade along its whole length.
            float rough = warpOnTop ? Hash(tx, 0, 5) : Hash(0, ty, 6);
            return thread * (0.95f + 0.10f * rough);
        }

        static Color LinenPixel(float u, float v, int x, int y, bool stripes)
        {
            Color c = new Color(0.64f, 0.59f, 0.48f);
            if (stripes)
            {
                float wob = 0.004f * Mathf.Sin(2f * Mathf.PI * v * 3f);
                // Frac(u) makes one stripe pair per tile, red for p below 0.5. The wobble shifts u
                // by at most 0.004, about 1 px, three times down the tile.
                float p = Frac(u + wob);
                if (p < 0.5f) c = new Color(0.46f, 0.09f, 0.06f);
                // Crisp, darkened band edges.
                float edge = Mathf.Abs(p - 0.5f) * Size;
                // Darkens a strip within 0.8 px of both band boundaries, p = 0.5 and p = 0/1.
                if (edge < 0.8f || Mathf.Min(p, 1f - p) * Size < 0.8f) c *= 0.72f;
            }
            float weave = Weave(x, y) * (0.94f + 0.12f * Fbm(u, v, 3, 3, 21));
            c *= weave;
            c.a = 1f;
            return c;
        }

        static Color TrimPixel(float u, float v, int x, int y, Color main, Color border)
        {
            Color c = main;
            // The v > 0.9 test comes first, so the border line at 0.9 only shows on its lower side
            // (0.888–0.9).
            if (v > 0.9f) c = main * 0.75f;
            else if (v > 0.66f && v < 0.86f)
            {
                // Two rails with X bracing between them.
                float band = (v - 0.66f) / 0.2f;
                // The triangle wave across each twelfth of the width runs 1 → 0 → 1, while band
                // climbs 0 → 1. Their difference is small along two diagonals, which cross to form
                // an X.
                float cross = Mathf.Abs(Mathf.Abs(Frac(u * 12f) - 0.5f) * 2f - band);
                c = cross < 0.22f ? border : main * 0.9f;
            }
            else if (Mathf.Abs(v - 0.62f) < 0.012f || Mathf.Abs(v - 0.9f) < 0.012f) c = border;

            float weave = Weave(x, y) * (0.93f + 0.12f * Fbm(u, v, 3, 3, 31));
            c *= weave;
            c.a = 1f;
            return c;
        }

        static Color RopePixel(float u, float v, int x, int y)
        {
            // Lit on one side, shaded down the other: a cylinder reading.
            float across = Frac(u * 3f + v * 6f);
            // Frac(u * 3 + v * 6) gives diagonal strands. Shade runs from 0.62 at a strand's edges
            // to 1.0 at its centre.
            float shade = 0.62f + 0.38f * Mathf.Sin(Mathf.PI * across);
            shade *= 0.92f + 0.16f * Noise(u, v, 16, 41);
            Color c = new Color(0.62f, 0.52f, 0.36f) * shade;
            c.a = 1f;
            return c;
        }
    }
}
