/*
 * Collects vertices, normals, UVs and triangle indices for procedural shapes, then packs them into
 * a Unity Mesh. Each primitive appends its own vertex block and uses indices relative to V.Count
 * at the moment it starts, so any number of shapes can share one MeshBuild. Face keeps triangles
 * facing a chosen direction, while the grid helpers set their winding directly. MeshSet maps each
 * material to one MeshBuild through Of. Emit then turns each non-empty build into a child object
 * and empties the set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FeelGood.Camp
{
    /// <summary>
    /// Irregular geometry: vertices with normals and UVs, faces whose winding
    /// is corrected against a wanted outward direction. MeshSet keeps one
    /// MeshBuild per material.
    /// </summary>
    internal sealed class MeshBuild
    {
        public readonly List<Vector3> V = new List<Vector3>(), N = new List<Vector3>();
        public readonly List<Vector2> UV = new List<Vector2>();
        public readonly List<int> T = new List<int>();

        /// <summary>
        /// Returns the new vertex's index, which the caller passes to Face or uses as the base of a
        /// block.
        /// </summary>
        public int Vert(Vector3 p, Vector3 n, Vector2 uv)
        { V.Add(p); N.Add(n); UV.Add(uv); return V.Count - 1; }

        public void Face(int a, int b, int c, Vector3 want)
        {
            // If the triangle's cross-product normal points against want, b and c are swapped. A
            // want perpendicular to the triangle, or a degenerate triangle, gives a dot of 0 and
            // keeps the order as given.
            if (Vector3.Dot(Vector3.Cross(V[b] - V[a], V[c] - V[a]), want) < 0) { int x = b; b = c; c = x; }
            T.Add(a); T.Add(b); T.Add(c);
        }

        /// <summary>A parametric surface over the unit square (u,v), optionally
        /// emitted on both sides.</summary>
        public void Grid(int nu, int nv, Func<float, float, Vector3> P,
            Func<float, float, Vector3, Vector2> uv, bool twoSided = false)
        {
            // Both sides share the same positions. Side 1 has negated normals and reversed
            // winding, so the back is lit as its own surface.
            Sheet(nu, nv, P, uv, 0, Vector3.zero);
            if (twoSided) Sheet(nu, nv, P, uv, 1, Vector3.zero);
        }

        /// <summary>An outward-facing sheet here plus an inward-facing lining in
        /// <paramref name="inner"/>, shifted 0.004m inward.</summary>
        public void Lined(MeshBuild inner, int nu, int nv, Func<float, float, Vector3> P,
            Func<float, float, Vector3, Vector2> uv, Func<Vector3, Vector3> outward)
        {
            // The normal at the centre of the parameter square is estimated from small central
            // differences. The (dv, du) argument order matches the one Sheet uses for its side-0
            // normals.
            var nrm = Unit(P(.5f, .501f) - P(.5f, .499f), P(.501f, .5f) - P(.499f, .5f));
            var o = outward(P(.5f, .5f));
            // Only the centre is tested, so the surface is taken to face one way consistently
            // across the whole square.
            int s = Vector3.Dot(nrm, o) >= 0 ? 0 : 1;    // side whose face already points outward
            var outNormal = s == 0 ? nrm : -nrm;
            Sheet(nu, nv, P, uv, s, Vector3.zero);
            // The lining uses the opposite side and is moved 0.004 along the inward normal, so it
            // lies just inside the outer sheet and does not flicker against it.
            inner.Sheet(nu, nv, P, uv, 1 - s, -outNormal * .004f);
        }

        private void Sheet(int nu, int nv, Func<float, float, Vector3> P,
            Func<float, float, Vector3, Vector2> uv, int side, Vector3 shift)
        {
            int b0 = V.Count;
            // Vertices are laid out row by row, giving (nu+1)×(nv+1) per sheet; nu or nv of 0
            // would divide by zero.
            for (int j = 0; j <= nv; j++) for (int i = 0; i <= nu; i++)
            {
                float u = (float)i / nu, v = (float)j / nv;
                var p = P(u, v);
                // Tangents come from steps of 0.001 clamped to the square, so edge vertices use
                // one-sided differences.
                var tu = P(Mathf.Min(1, u + .001f), v) - P(Mathf.Max(0, u - .001f), v);
                var tv = P(u, Mathf.Min(1, v + .001f)) - P(u, Mathf.Max(0, v - .001f));
                var n = Unit(tv, tu);
                Vert(p + shift, side == 0 ? n : -n, uv(u, v, p));
            }
            int W = nu + 1;
            for (int j = 0; j < nv; j++) for (int i = 0; i < nu; i++)
            {
                // For a quad, a and b lie on row j and c and d directly above on row j+1. For
                // example, with nu=2 and the first quad, a=b0, b=b0+1, c=b0+3 and d=b0+4.
                int a = b0 + j * W + i, b = a + 1, c = a + W, d = c + 1;
                if (side == 0) { T.Add(a); T.Add(c); T.Add(d); T.Add(a); T.Add(d); T.Add(b); }
                else { T.Add(a); T.Add(d); T.Add(c); T.Add(a); T.Add(b); T.Add(d); }
            }
        }

        private static Vector3 Unit(Vector3 a, Vector3 b)
        {
            var x = Vector3.Cross(a * 1e3f, b * 1e3f);     // scale first — classic 1e-9 guard
            // A degenerate cross product, such as at a pole where the surface collapses, gives up
            // as the normal instead of NaN.
            float m = x.magnitude; return m > 1e-9f ? x / m : Vector3.up;
        }

        /// <summary>A tapered cylinder a→b with faceted end caps
        /// (disc from centre + rim vertex ring).</summary>
        public void Rod(Vector3 a, Vector3 b, float ra, float rb, int seg,
            float uTiles, float vPerMeter, bool caps = true)
        {
            // A rod shorter than 1e-5 adds nothing.
            var d = b - a; float len = d.magnitude; if (len < 1e-5f) return;
            // U wraps the mean circumference, measured in the same units as V. For example, ra =
            // rb = 0.05 and vPerMeter = 2 give π·0.1·2 ≈ 0.63.
            d /= len; uTiles = Mathf.PI * (ra + rb) * vPerMeter;
            // The reference axis is switched to right when the rod is nearly vertical, so the
            // cross product does not vanish.
            var tan = Vector3.Cross(d, Mathf.Abs(d.y) < .9f ? Vector3.up : Vector3.right).normalized;
            var bin = Vector3.Cross(d, tan);
            int b0 = V.Count;
            // seg+1 steps repeat the first angle, so the seam gets its own vertices at U = uTiles.
            // Vertices alternate between the a end and the b end, at indices b0+2i and b0+2i+1.
            for (int i = 0; i <= seg; i++)
            {
                float ang = (float)i / seg * Mathf.PI * 2f;
                var r = tan * Mathf.Cos(ang) + bin * Mathf.Sin(ang);
                Vert(a + r * ra, r, new Vector2((float)i / seg * uTiles, 0));
                Vert(b + r * rb, r, new Vector2((float)i / seg * uTiles, len * vPerMeter));
            }
            for (int i = 0; i < seg; i++)
            {
                int A = b0 + i * 2, B = A + 1, C = A + 2, D = A + 3;
                // The midpoint of the quad's diagonal, taken relative to the axis midpoint and
                // with its axial part removed, gives a radial vector pointing away from the axis.
                var cp = (V[A] + V[D]) * .5f - (a + b) * .5f;
                var want = cp - Vector3.Dot(cp, d) * d;
                Face(A, B, D, want); Face(A, D, C, want);
            }
            if (caps) foreach (var (c, radius, axis) in new[] { (a, ra, -d), (b, rb, d) })
            {
                // A cap is skipped when that end tapers to a point.
                if (radius < 1e-4f) continue;
                // Cap vertices are separate from the side ring and use the axis as their normal,
                // so the rim edge shades hard.
                int ci = Vert(c, axis, new Vector2(.5f, .5f)), rimStart = V.Count;
                for (int i = 0; i <= seg; i++)
                {
                    float ang = (float)i / seg * Mathf.PI * 2f;
                    var r = tan * Mathf.Cos(ang) + bin * Mathf.Sin(ang);
                    // Cap UV radius is radius×2 around (0.5, 0.5). A 0.1 radius therefore spans
                    // 0.3 to 0.7.
                    Vert(c + r * radius, axis, new Vector2(.5f + .5f * Mathf.Cos(ang) * radius * 4f,
                        .5f + .5f * Mathf.Sin(ang) * radius * 4f));
                }
                for (int i = 0; i < seg; i++) Face(ci, rimStart + i, rimStart + i + 1, axis);
            }
        }

        /// <summary>A real box for compact members — 6 quads, 24 verts, turned
        /// by <paramref name="rot"/>.</summary>
        public void Box(Vector3 c, Vector3 size, Quaternion rot, float uvPerMeter)
        {
            var h = size * .5f;
            // Picks the longest size axis; ties go to x first, then y.
            int longAxis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            for (int axis = 0; axis < 3; axis++) for (int sgn = -1; sgn <= 1; sgn += 2)
            {
                var nLocal = new Vector3(axis == 0 ? sgn : 0, axis == 1 ? sgn : 0, axis == 2 ? sgn : 0);
                int u = (axis + 1) % 3, v = (axis + 2) % 3;
                // texture U follows the member's long axis where it lies in the face
                int gu = longAxis == v ? v : u, gv = gu == u ? v : u;
                int b0 = V.Count;
                for (int k = 0; k < 4; k++)
                {
                    // k walks the corners (−,−), (+,−), (+,+), (−,+) in order around the quad, so
                    // the two triangles 0-1-2 and 0-2-3 cover it.
                    float s1 = k == 1 || k == 2 ? 1 : -1, s2 = k >= 2 ? 1 : -1;
                    var l = new Vector3(); l[axis] = sgn * h[axis]; l[gu] = s1 * h[gu]; l[gv] = s2 * h[gv];
                    Vert(c + rot * l, rot * nLocal,
                        new Vector2((l[gu] + h[gu]) * uvPerMeter, (l[gv] + h[gv]) * uvPerMeter));
                }
                var want = rot * nLocal;
                Face(b0, b0 + 1, b0 + 2, want); Face(b0, b0 + 2, b0 + 3, want);
            }
        }

        /// <summary>An ellipsoid with radii <paramref name="r"/>; its normals are
        /// computed for the ellipsoid itself, not taken from a scaled sphere.</summary>
        public void Ellipsoid(Vector3 c, Vector3 r, Quaternion rot, int seg, int rings)
        {
            int b0 = V.Count;
            for (int ly = 0; ly <= rings; ly++)
            {
                // lat runs from the +y pole (0) to the −y pole (π). Each ring has seg+1 vertices
                // so the seam repeats in U, and the poles get seg+1 coincident vertices.
                float lat = Mathf.PI * ly / rings;
                for (int lx = 0; lx <= seg; lx++)
                {
                    float lon = 2f * Mathf.PI * lx / seg;
                    var d = new Vector3(Mathf.Sin(lat) * Mathf.Cos(lon), Mathf.Cos(lat), Mathf.Sin(lat) * Mathf.Sin(lon));
                    var p = Vector3.Scale(d, r);
                    // d divided by r is the direction of the surface gradient at p, so the normal
                    // stays perpendicular to the stretched surface.
                    var n = new Vector3(d.x / r.x, d.y / r.y, d.z / r.z).normalized;
                    Vert(c + rot * p, rot * n, new Vector2((float)lx / seg, (float)ly / rings));
                }
            }
            int W = seg + 1;
            for (int ly = 0; ly < rings; ly++) for (int lx = 0; lx < seg; lx++)
            {
                int k1 = b0 + ly * W + lx, k2 = k1 + 1, k3 = k1 + W, k4 = k3 + 1;
                var outward = V[k1] + V[k4] - 2f * c;       // outward from the centre
                // Quads touching a pole have two coincident corners, so one triangle in each is
                // zero-area and keeps its given order.
                Face(k1, k3, k4, outward); Face(k1, k4, k2, outward);
            }
        }

        public Mesh ToMesh(string name)
        {
            var m = new Mesh { name = name };
            // Above 65000 vertices, 32-bit indices are used, because 16-bit indices reach only
            // 65535.
            if (V.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(V); m.SetNormals(N); m.SetUVs(0, UV);
            var cols = new Color[V.Count];                  // white vertex colours
            for (int k = 0; k < cols.Length; k++) cols[k] = Color.white;
            m.colors = cols;
            // Tangents are computed last because they are derived from the normals, UVs and
            // triangles set above.
            m.SetTriangles(T, 0); m.RecalculateBounds(); m.RecalculateTangents();
            return m;
        }
    }

    /// <summary>Per-material mesh collection, emitted as one child GameObject per
    /// material under the parent, without colliders.
    /// <c>Emit(icon:)</c> swaps each material for its icon twin.</summary>
    internal sealed class MeshSet
    {
        /// <summary>
        /// _order keeps materials in first-use order, so children are emitted in that order rather
        /// than in dictionary order.
        /// </summary>
        private readonly Dictionary<Material, MeshBuild> _by = new Dictionary<Material, MeshBuild>();
        private readonly List<Material> _order = new List<Material>();

        public MeshBuild Of(Material m)
        {
            // The first request for a material creates its build and records the order.
            if (!_by.TryGetValue(m, out var b)) { _by[m] = b = new MeshBuild(); _order.Add(m); }
            return b;
        }

        public void Emit(Transform parent, string name, bool icon = false)
        {
            foreach (var m in _order)
            {
                // Materials that were requested but received no geometry get no child object.
                var mb = _by[m]; if (mb.V.Count == 0) continue;
                var go = new GameObject(name + "_" + m.name.Replace("fg_camp_", ""))
                { layer = parent.gameObject.layer };
                go.transform.SetParent(parent, false);
                // non-square texture: scale U by its aspect so the texels stay square
                var mt = m.mainTexture;
                if (mt != null && mt.width != mt.height)
                {
                    // U is multiplied by height/width. On a 1024×512 texture, sy = 0.5, so one
                    // unit of UV covers 512 texels both ways. The build's UVs are changed in
                    // place.
                    float uScale = (float)mt.height / mt.width;
                    for (int k = 0; k < mb.UV.Count; k++) mb.UV[k] = new Vector2(mb.UV[k].x * uScale, mb.UV[k].y);
                }
                go.AddComponent<MeshFilter>().sharedMesh = mb.ToMesh(go.name);
                // With icon set, the renderer gets the twin from CampMats.IconTwin.
                go.AddComponent<MeshRenderer>().sharedMaterial = icon ? CampMats.IconTwin(m) : m;
            }
            // Clearing leaves the set empty and ready to reuse; a second Emit without new geometry
            // creates nothing.
            _by.Clear(); _order.Clear();
        }
    }
}
