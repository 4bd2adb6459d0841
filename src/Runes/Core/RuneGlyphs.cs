/*
 * Holds the rune shapes as static coordinate data. Each glyph is an array of segments made by S,
 * and each segment is four floats.
 */
namespace FeelGood.Runes.Core
{
    /// <summary>
    /// The rune glyphs, one per destination, drawn as line segments.
    /// </summary>
    public static class RuneGlyphs
    {
        /// <summary>
        /// One line segment from (x1, y1) to (x2, y2).
        /// </summary>
        private static float[] S(float x1, float y1, float x2, float y2)
        {
            // Consumers read the four floats by position, in the order x1, y1, x2, y2.
            return new[] { x1, y1, x2, y2 };
        }

        /// <summary>
        /// Twelve glyphs, listed one per destination. Every x lies between -0.4 and 0.4 and every y
        /// between 0 and 1, so each glyph is one unit tall and centred on x = 0. A new glyph should
        /// stay within the same ranges.
        /// </summary>
        public static readonly float[][][] All = new float[][][]
        {
            new[] { S(-0.3f, 0f, -0.3f, 1f), S(-0.3f, 0.55f, 0.35f, 0.9f), S(-0.3f, 0.28f, 0.35f, 0.63f) },
            new[] { S(-0.35f, 0f, -0.35f, 1f), S(-0.35f, 1f, 0.35f, 0.65f), S(0.35f, 0.65f, 0.35f, 0f) },
            new[] { S(-0.25f, 0f, -0.25f, 1f), S(-0.25f, 0.75f, 0.3f, 0.5f), S(0.3f, 0.5f, -0.25f, 0.25f) },
            new[] { S(-0.3f, 0f, -0.3f, 1f), S(-0.3f, 1f, 0.35f, 0.68f), S(-0.3f, 0.68f, 0.35f, 0.36f) },
            new[] { S(-0.3f, 0f, -0.3f, 1f), S(-0.3f, 1f, 0.3f, 0.75f), S(0.3f, 0.75f, -0.3f, 0.5f), S(-0.3f, 0.5f, 0.35f, 0f) },
            new[] { S(0.3f, 0.9f, -0.3f, 0.5f), S(-0.3f, 0.5f, 0.3f, 0.1f) },
            new[] { S(-0.4f, 0.05f, 0.4f, 0.95f), S(-0.4f, 0.95f, 0.4f, 0.05f) },
            new[] { S(-0.25f, 0f, -0.25f, 1f), S(-0.25f, 1f, 0.3f, 0.75f), S(0.3f, 0.75f, -0.25f, 0.5f) },
            new[] { S(-0.32f, 0f, -0.32f, 1f), S(0.32f, 0f, 0.32f, 1f), S(-0.32f, 0.68f, 0.32f, 0.32f) },
            new[] { S(0f, 0f, 0f, 1f), S(0f, 0.55f, -0.4f, 0.95f), S(0f, 0.55f, 0.4f, 0.95f) },
            new[] { S(0f, 0f, 0f, 1f), S(0f, 1f, -0.38f, 0.65f), S(0f, 1f, 0.38f, 0.65f) },
            new[] { S(-0.35f, 0f, 0.28f, 0.68f), S(0.28f, 0.68f, 0f, 1f), S(0f, 1f, -0.28f, 0.68f), S(-0.28f, 0.68f, 0.35f, 0f) },
        };
    }
}
