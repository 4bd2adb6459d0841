/*
 * Builds the rune circle's look procedurally: a tileable stone texture, three materials made from
 * it, and meshes for the stones and their bed, the carving and the collider. InitMaterials fills
 * any material it could not make with the caller's fallback, and on a headless server it makes no
 * texture or materials at all. Every mesh is assembled in a MeshBuild, either from bevelled prisms
 * (Prism, drawing on Quad and Cap) or from thin boxes (Stroke). Fixed Random seeds make each call
 * produce the same geometry.
 */
using System;
using System.Collections.Generic;
using FeelGood.Camp;
using FeelGood.Runes.Core;
using Jotunn.Managers;
using UnityEngine;

namespace FeelGood.Runes;

internal static class RuneCircleModel
{
    /// <summary>Footprint radius and height of the circle.</summary>
    public const float Radius = 1.14f, Height = 0.095f;
    /// <summary>Carving top face, just below the collider's top.</summary>
    private const float RuneY = 0.094f;

    private static Material _stone, _bed, _rune;
    private static Texture2D _tex;
    /// <summary>UVs per metre.</summary>
    private const float UvPerMetre = 1f;

    public static Material Stone => _stone;
    public static Material Bed => _bed;
    public static Material Rune => _rune;

    public static void InitMaterials(Material fallback)
    {
        // Once a first call has stored a material in _stone, later calls return here, so the
        // texture is painted at most once.
        if (_stone != null) { return; }
        try
        {
            CampMats.Init();
            if (!GUIManager.IsHeadless())
            {
                _tex = Paint();
                _stone = Still(CampMats.Cloth("RuneStone", _tex, Color.white));
                _bed = Still(CampMats.Cloth("RuneBed", _tex, new Color(0.45f, 0.40f, 0.34f)));
                // Dark stone with an emission channel, black until lit.
                _rune = Still(CampMats.Cloth("RuneCarving", _tex, new Color(0.42f, 0.30f, 0.22f)));
                if (_rune != null)
                {
                    // The carving gets emission with a white map and a black colour, so it stays
                    // unlit until something raises _EmissionColor.
                    _rune.EnableKeyword("_EMISSION");
                    if (_rune.HasProperty("_EmissionMap")) { _rune.SetTexture("_EmissionMap", Texture2D.whiteTexture); }
                    if (_rune.HasProperty("_EmissionColor")) { _rune.SetColor("_EmissionColor", Color.black); }
                }
            }
        }
        catch (Exception ex) { FeelGoodPlugin.Log.LogWarning("Rune circle materials: " + ex); }
        // Unity's truth test is false for null or destroyed objects, so a failed or skipped
        // creation still leaves each slot holding the fallback.
        _stone = _stone ? _stone : fallback;
        _bed = _bed ? _bed : fallback;
        _rune = _rune ? _rune : fallback;
    }

    /// <summary>Stops the shader's vertex noise and ripple. Null passes through.</summary>
    private static Material Still(Material m)
    {
        if (m == null) { return null; }
        // Each float is set only where the shader has that property, so other shaders are touched
        // only by the keyword below.
        foreach (string p in new[] { "_ValueNoise", "_ValueNoiseVertex", "_RippleDistance" }) { if (m.HasProperty(p)) { m.SetFloat(p, 0f); } }
        m.DisableKeyword("_VALUENOISEVERTEX_ON");
        return m;
    }

    // A handful of bright chips and dark pits, but low contrast overall.
    private static Texture2D Paint()
    {
        const int size = 256;
        Color[] px = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Sampling at pixel centres puts u and v between 1/512 and 511/512.
                float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
                // Because 0.5 is taken off before weighting, the second Fbm term lowers the shade
                // wherever it returns less than 0.5.
                float shade = 0.72f + 0.55f * CampTex.Fbm(u, v, 4, 4, 91)
                                    + 0.22f * (CampTex.Fbm(u, v, 24, 2, 17) - 0.5f);
                Color c = new Color(0.43f, 0.42f, 0.39f) * shade;
                float spark = CampTex.Hash(x, y, 33);
                // Hash values above 0.975 brighten the pixel by 28 per cent, values below 0.03 cut
                // it to 70 per cent, and the rest leave it untouched.
                if (spark > 0.975f) { c *= 1.28f; } else if (spark < 0.03f) { c *= 0.7f; }
                // Moss in the seams, partial and stray so the stones read weathered rather than green.
                float moss = Mathf.Clamp01((CampTex.Fbm(u, v, 6, 3, 205) - 0.6f) * 6f);
                // Moss is 0 wherever Fbm is at or below 0.6 and reaches 1 at about 0.767, since
                // (0.767 - 0.6) * 6 = 1. Even full moss blends only 70 per cent toward the shaded
                // green.
                c = Color.Lerp(c, new Color(0.38f, 0.40f, 0.25f) * shade, moss * 0.7f);
                c.a = 1f;
                px[y * size + x] = c;
            }
        }
        // DontUnloadUnusedAsset keeps Resources.UnloadUnusedAssets from freeing a texture that
        // only static fields refer to.
        var t = new Texture2D(size, size, TextureFormat.RGBA32, true, false)
        {
            name = "fg_runecircle_stone", wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Trilinear, anisoLevel = 4, hideFlags = HideFlags.DontUnloadUnusedAsset,
        };
        t.SetPixels(px);
        // Mipmaps are built here and the CPU copy is released, so the pixels cannot be read back
        // afterwards.
        t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return t;
    }

    // -- Stones ------------------------------------------------------------------------------

    /// <summary>
    /// The stones (outer ring, inner ring, centre) as one bevelled prism per stone, and the
    /// bed under them. <paramref name="worn"/> leans and lifts each ring wedge a little;
    /// <paramref name="broken"/> leans and lifts them more and scatters nine shards around.
    /// </summary>
    public static (Mesh stones, Mesh bed) Stones(bool worn = false, bool broken = false)
    {
        var stones = new MeshBuild();
        var bed = new MeshBuild();
        // Fixed seeds mean every call yields identical stones. The wear generator uses 77 when
        // broken and 78 otherwise, so the two damaged looks differ.
        var rnd = new System.Random(4711);
        var wear = new System.Random(broken ? 77 : 78);
        // J(a) draws from -a to a. Every later shape depends on the order of J calls, so adding or
        // moving one call reshapes all the stones after it.
        float J(float a) => ((float)rnd.NextDouble() * 2f - 1f) * a;

        void Ring(int count, float r0, float r1, float h, float offset)
        {
            for (int i = 0; i < count; i++)
            {
                // c is the stone's centre angle. The outer ring's offset of 0.5 puts its joints at
                // multiples of 30 degrees and its stone centres at 15, 45 and so on.
                float step = Mathf.PI * 2f / count, c = (i + offset) * step;
                // A gap between neighbours, so the bed shows through it.
                const float gap = 0.016f;
                // Dividing by the radius turns the 0.016 gap into an angle, so the gap is a
                // similar width at r0 and r1. At r0 = 0.69, each side is trimmed by about 0.023
                // rad.
                float e0 = c - step * 0.5f + gap / r0 + J(0.012f), e1 = c + step * 0.5f - gap / r0 + J(0.012f);
                float i0 = c - step * 0.5f + gap / r1 + J(0.012f), i1 = c + step * 0.5f - gap / r1 + J(0.012f);
                // Three points follow the r0 arc and three come back along the r1 arc in reverse,
                // so the outline does not cross itself. The Abs keeps the r1 points from ever
                // passing r1.
                var outline = new List<Vector2>
                {
                    Dir(e0) * (r0 + J(0.012f)), Dir(c) * (r0 + J(0.012f)), Dir(e1) * (r0 + J(0.012f)),
                    Dir(i1) * (r1 - Mathf.Abs(J(0.035f))), Dir(c + J(0.05f)) * (r1 - Mathf.Abs(J(0.015f))),
                    Dir(i0) * (r1 - Mathf.Abs(J(0.035f))),
                };
                float hi = h + J(0.006f);
                if (worn || broken)
                {
                    // Rotated about the stone's middle and shifted outward.
                    float lean = ((float)wear.NextDouble() - 0.5f) * (broken ? 0.12f : 0.035f);
                    // lean stays within ±0.06 rad when broken and ±0.0175 when worn. lift moves
                    // the wedge along its centre direction by up to 0.07 or 0.012.
                    Vector2 lift = Dir(c) * ((float)wear.NextDouble() * (broken ? 0.07f : 0.012f));
                    Vector2 mid = Dir(c) * ((r0 + r1) * 0.5f);
                    for (int v = 0; v < outline.Count; v++)
                    {
                        Vector2 o = outline[v] - mid;
                        float cs = Mathf.Cos(lean), sn = Mathf.Sin(lean);
                        outline[v] = mid + new Vector2(o.x * cs - o.y * sn, o.x * sn + o.y * cs) + lift;
                    }
                }
                Prism(stones, outline, 0f, hi, 0.018f);
            }
        }

        // The bed runs from -0.12 up to 0.03 while the stones start at 0, so its top shows through
        // the gaps between the stones.
        Prism(bed, Round(Vector2.zero, 1.11f, 28), -0.12f, 0.03f, 0.015f);
        // The outer ring spans 0.69 to 1.12 and the inner ring 0.31 to 0.655, which leaves a 0.035
        // seam between them.
        Ring(12, 0.69f, 1.12f, 0.082f, 0.5f);
        Ring(6, 0.31f, 0.655f, 0.082f, 0.22f);
        var centre = new List<Vector2>();
        for (int i = 0; i < 9; i++)
        {
            float a = i / 9f * Mathf.PI * 2f;
            // Inside the inner ring.
            centre.Add(Dir(a) * (0.28f + J(0.012f)));
        }
        Prism(stones, centre, 0f, 0.088f, 0.018f);
        if (broken)
        {
            // Shards of the wedges: small and irregular.
            for (int i = 0; i < 9; i++)
            {
                // Shards sit at radius 0.95 to 1.25, some past the bed's 1.11 edge. Each is a
                // pentagon of radius 0.04 to 0.08 and height 0.05 to 0.12.
                Vector2 c = Dir((float)wear.NextDouble() * Mathf.PI * 2f) * (0.95f + (float)wear.NextDouble() * 0.3f);
                Prism(stones, Round(c, 0.04f + (float)wear.NextDouble() * 0.04f, 5), 0f,
                    0.05f + (float)wear.NextDouble() * 0.07f, 0.02f);
            }
        }
        return (stones.ToMesh("fg_runecircle_stones"), bed.ToMesh("fg_runecircle_bed"));
    }

    /// <summary>
    /// The carving: twelve runes on the outer ring, ticks and bars on the inner ring and a
    /// triple knot in the centre, thin flat bars standing on the stones' tops.
    /// </summary>
    public static Mesh Runes()
    {
        var m = new MeshBuild();
        int n = 0;
        for (int j = 0; j < 12; j++)
        {
            // Rune j is centred on outer stone j, matching that ring's 0.5 offset.
            Vector2 dir = Dir((j + 0.5f) * Mathf.PI * 2f / 12f);
            Vector2 side = new(dir.y, -dir.x);
            foreach (float[] s in RuneGlyphs.All[j])
            {
                // s[0] and s[2] go across the stone, scaled by 0.17. s[1] and s[3] go along the
                // radius, starting at 0.78 and scaled by 0.25.
                Stroke(m, dir * (0.78f + s[1] * 0.25f) + side * (s[0] * 0.17f),
                    dir * (0.78f + s[3] * 0.25f) + side * (s[2] * 0.17f), 0.024f, n++);
            }
        }
        for (int r = 0; r < 6; r++)
        {
            // The 0.22 offset matches the inner Ring call, so each group of four ticks and a bar
            // lies on one inner stone.
            float step = Mathf.PI * 2f / 6f, c = (r + 0.22f) * step;
            for (int k = 0; k < 4; k++)
            {
                float a0 = c - step * 0.34f + step * 0.17f * k, a1 = a0 + step * 0.17f;
                Stroke(m, Dir(a0) * 0.475f, Dir(a1) * 0.475f, 0.022f, n++);
            }
            Stroke(m, Dir(c) * 0.39f, Dir(c) * 0.57f, 0.022f, n++);
        }
        // The knot: three triangles around the middle.
        for (int i = 0; i < 3; i++)
        {
            // Triangle midpoints sit 0.065 from the middle, 120 degrees apart starting toward +z,
            // and each triangle's corners lie 0.135 from its own midpoint.
            Vector2 mid = Dir(Mathf.PI / 2 + i * Mathf.PI * 2f / 3f) * 0.065f;
            for (int k = 0; k < 3; k++)
            {
                Stroke(m, mid + Dir(Mathf.PI / 2 + k * Mathf.PI * 2f / 3f) * 0.135f,
                    mid + Dir(Mathf.PI / 2 + (k + 1) * Mathf.PI * 2f / 3f) * 0.135f, 0.018f, n++);
            }
        }
        return m.ToMesh("fg_runecircle_runes");
    }

    /// <summary>A flat bar between two points on the carving plane.</summary>
    private static void Stroke(MeshBuild m, Vector2 a, Vector2 b, float width, int index)
    {
        Vector2 v = b - a;
        float len = v.magnitude;
        // Near-zero strokes are skipped, because a zero-length v would give a box with no
        // direction.
        if (len < 1e-4f) { return; }
        // Raising each stroke by (index mod 5) * 0.0003, at most 0.0012, keeps crossing bars from
        // sharing one top plane.
        float y = RuneY + (index % 5) * 0.0003f;
        Vector2 mid = (a + b) * 0.5f;
        // The 0.012-tall box is centred 0.006 below y, so its top is at y. Its length gains 0.7 of
        // the width so that bar ends overlap. The yaw is negated because a positive Unity Y
        // rotation turns +x toward -z, while v.y maps to +z.
        m.Box(new Vector3(mid.x, y - 0.006f, mid.y), new Vector3(len + width * 0.7f, 0.012f, width),
            Quaternion.Euler(0, -Mathf.Atan2(v.y, x: v.x) * Mathf.Rad2Deg, 0), 1f);
    }

    /// <summary>The collider mesh: a 16-sided bevelled prism.</summary>
    public static Mesh Disc()
    {
        var m = new MeshBuild();
        Prism(m, Round(Vector2.zero, 1.12f, 16), 0f, Height, 0.025f);
        return m.ToMesh("fg_runecircle_collider");
    }

    // -- Geometry ----------------------------------------------------------------------------

    internal static Vector2 Dir(float a) => new(Mathf.Cos(a), Mathf.Sin(a));

    internal static List<Vector2> Round(Vector2 c, float r, int n)
    {
        var pts = new List<Vector2>();
        for (int i = 0; i < n; i++) { pts.Add(c + Dir(i * Mathf.PI * 2f / n) * r); }
        return pts;
    }

    /// <summary>
    /// A prism over a 2-D outline: the bottom face and vertical wall stop one
    /// <paramref name="bevel"/> short of <paramref name="y1"/>, and a bevel ring joins them
    /// to a smaller top face.
    /// </summary>
    internal static void Prism(MeshBuild m, List<Vector2> poly, float y0, float y1, float bevel)
    {
        // Both the inset and the caps work toward the vertex average, so outlines need to be
        // roughly convex around it.
        int n = poly.Count;
        Vector2 c = Vector2.zero;
        foreach (Vector2 v in poly) { c += v / n; }
        // The top face is inset from the outline by the bevel.
        float row = y1 - bevel;
        var hi = new List<Vector2>();
        // The inset is capped at half the distance to the centre. For example, a 0.04-radius shard
        // with bevel 0.02 moves each point 0.02 and never reaches the centre.
        foreach (Vector2 v in poly) { hi.Add(v + (c - v).normalized * Mathf.Min(bevel, (c - v).magnitude * 0.5f)); }
        // u adds up the outline length, so the wall texture runs on from side to side without
        // jumps.
        float u = 0f;
        for (int i = 0; i < n; i++)
        {
            Vector2 p = poly[i], q = poly[(i + 1) % n], hip = hi[i], hiq = hi[(i + 1) % n];
            float span = (q - p).magnitude;
            Vector2 along = (q - p) / Mathf.Max(span, 1e-5f);
            Vector2 normal = new(along.y, -along.x);
            // The normal is flipped if it points toward the centre, so walls face outward
            // whichever way the outline winds.
            if (Vector2.Dot(normal, (p + q) * 0.5f - c) < 0f) { normal = -normal; }
            var faceNormal = new Vector3(normal.x, 0, normal.y);
            Quad(m, V(p, y0), V(q, y0), V(q, row), V(p, row), faceNormal,
                new Vector2(u, y0), new Vector2(u + span, y0), new Vector2(u + span, row), new Vector2(u, row));
            // The bevel band, facing between the wall's normal and up.
            Vector3 roofNormal = (faceNormal + Vector3.up).normalized;
            // The band's v is given the slant length, about bevel times √2 at 45 degrees, so bevel
            // texels keep roughly the wall's scale.
            float band = bevel * 1.41f;
            Quad(m, V(p, row), V(q, row), V(hiq, y1), V(hip, y1), roofNormal,
                new Vector2(u, row), new Vector2(u + span, row), new Vector2(u + span, row + band), new Vector2(u, row + band));
            u += span;
        }
        Cap(m, hi, y1, Vector3.up);
        Cap(m, poly, y0, Vector3.down);
    }

    private static Vector3 V(Vector2 p, float y) => new(p.x, y, p.y);

    /// <summary>
    /// Two triangles with their normal turned towards <paramref name="want"/>, whatever
    /// the given winding says.
    /// </summary>
    private static void Quad(MeshBuild m, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 want,
        Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
    {
        Vector3 n = Vector3.Cross(b - a, d - a);
        // A degenerate quad has no cross product to use, so it takes want as its normal.
        n = n.sqrMagnitude > 1e-14f ? n / n.magnitude : want;
        if (Vector3.Dot(n, want) < 0f) { n = -n; }
        int ia = m.Vert(a, n, new Vector2(ua.x * UvPerMetre, ua.y * UvPerMetre));
        int ib = m.Vert(b, n, new Vector2(ub.x * UvPerMetre, ub.y * UvPerMetre));
        int ic = m.Vert(c, n, new Vector2(uc.x * UvPerMetre, uc.y * UvPerMetre));
        int id = m.Vert(d, n, new Vector2(ud.x * UvPerMetre, ud.y * UvPerMetre));
        m.Face(ia, ib, ic, n);
        m.Face(ia, ic, id, n);
    }

    private static void Cap(MeshBuild m, List<Vector2> poly, float y, Vector3 n)
    {
        Vector2 o = Vector2.zero;
        foreach (Vector2 v in poly) { o += v / poly.Count; }
        int centre = m.Vert(V(o, y), n, new Vector2(o.x * UvPerMetre, o.y * UvPerMetre));
        // The rim indices are computed as first + i, which relies on Vert adding vertices to m.V
        // in order.
        int first = m.V.Count;
        foreach (Vector2 v in poly) { m.Vert(V(v, y), n, new Vector2(v.x * UvPerMetre, v.y * UvPerMetre)); }
        for (int i = 0; i < poly.Count; i++) { m.Face(centre, first + i, first + (i + 1) % poly.Count, n); }
    }
}
