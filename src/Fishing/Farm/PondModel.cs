/*
 * Builds the pond's procedural meshes and picks its water material. InitMaterials must run before
 * Water is read. It copies the first water-like material on the hot tub prefab, or falls back to a
 * tinted copy of RuneCircleModel.Bed. Build returns the tub and bottom meshes from fixed random
 * seeds, so a given worn/broken pair always gives the same shape. WaterDisc makes the surface at
 * WaterY, and SnapPoints uses the same radius and height constants, so meshes and snap points stay
 * aligned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using FeelGood.Runes;
using FeelGood.Camp;

namespace FeelGood.Fishing.Farm
{
    /// <summary>
    /// The farm pond: a round tub of wooden boards around a disc of water, with a ring of
    /// stones (or, when broken, scattered stones) and moss patches. The water uses a copy of
    /// the game's own hot tub water material.
    /// </summary>
    internal static class PondModel
    {
        /// <summary>The water disc's radius.</summary>
        public const float WaterRadius = 1.24f;
        /// <summary>
        /// Outer edge of the bank boards; also the distance of the snap points from the centre.
        /// </summary>
        public const float OuterRadius = 1.72f;
        public const float WaterY = 0.34f;
        /// <summary>
        /// Top of the stone ring and the height of the top snap point.
        /// </summary>
        public const float WallTop = 0.47f;

        /// <summary>A copy of the hot tub's water material.</summary>
        static Material _water;
        public static Material Water => _water;

        /// <summary>
        /// Runs the rune circle's material setup first so that RuneCircleModel.Bed exists for the
        /// fallback below.
        /// </summary>
        public static void InitMaterials(Material fallback)
        {
            RuneCircleModel.InitMaterials(fallback);
            // Once a material is set, later calls do nothing; headless runs skip materials, so
            // Water stays null there.
            if (_water != null || GUIManager.IsHeadless()) return;
            try
            {
                var tub = PrefabManager.Instance.GetPrefab("piece_bathtub");
                Material w = null;
                if (tub != null)
                {
                    // Inactive children are searched too; the first material whose own name or
                    // shader name contains "water" (any case) wins.
                    foreach (var r in tub.GetComponentsInChildren<Renderer>(true))
                    foreach (var m in r.sharedMaterials)
                        if (w == null && m != null && (m.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0
                            || (m.shader != null && m.shader.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0)))
                            w = m;
                }
                if (w != null)
                {
                    // A copy, so changes to the pond's material leave the tub's untouched.
                    _water = new Material(w) { name = "fg_pond_water", hideFlags = HideFlags.HideAndDontSave };
                    FeelGoodPlugin.Log.LogInfo("[pond] water material from the hot tub: " + w.name + " (" + w.shader?.name + ")");
                }
            }
            catch (Exception e) { FeelGoodPlugin.Log.LogWarning("Pond water material: " + e.Message); }
            // Also reached after a caught exception; if Bed is null as well, _water stays null and
            // the next call tries again.
            if (_water == null && RuneCircleModel.Bed != null)
            {
                // The pond never goes bare: without the tub water, a plain dark surface.
                _water = new Material(RuneCircleModel.Bed)
                {
                    name = "fg_pond_water_plain", color = new Color(0.16f, 0.27f, 0.3f),
                    hideFlags = HideFlags.HideAndDontSave,
                };
                FeelGoodPlugin.Log.LogWarning("[pond] no hot tub water found: the pond's water is a plain dark surface.");
            }
        }

        /// <summary>The tub (boards, stones and moss in one mesh) and the bottom (its own mesh).</summary>
        public static (Mesh stones, Mesh bed) Build(bool worn, bool broken)
        {
            var stb = new MeshBuild();           // the tub: boards, stones, moss
            var bedb = new MeshBuild();          // the bottom, inside the pond
            // Fixed seeds: J, the courses and the moss all draw from rnd in call order, so
            // reordering or adding calls reshapes everything after them; broken pools also skip
            // the stone course, so their moss lands elsewhere.
            var rnd = new System.Random(2903);
            var wear = new System.Random(broken ? 51 : 52);

            // Uniform jitter in [-a, a).
            float J(float a) => ((float)rnd.NextDouble() * 2 - 1) * a;

            // A course of boards around the circle, with a small gap between boards.
            void Course(int count, float r0, float r1, float y0, float y1, float offset)
            {
                // a is one board's angle; with 14 boards that is about 0.449 rad.
                float a = Mathf.PI * 2 / count; const float g = 0.02f;
                for (int i = 0; i < count; i++)
                {
                    float m = (i + offset) * a + J(0.04f);
                    float a0 = m - a * 0.5f, a1 = m + a * 0.5f;
                    // Dividing the 0.02 gap by the radius turns it into an angle, so the gap is
                    // about the same width on both edges (0.02/1.20 ≈ 0.017 rad on the bank's
                    // inner edge).
                    float s0 = a0 + g / r0 + J(0.02f), s1 = a1 - g / r0 + J(0.02f);
                    float t0 = a0 + g / r1 + J(0.03f), t1 = a1 - g / r1 + J(0.03f);
                    // Jitter only moves the inner edge outward and the outer edge inward, so a
                    // board stays inside its band, except the outer middle point set 0.03 beyond
                    // ro1.
                    float ro0 = r0 + Mathf.Abs(J(0.03f)), ro1 = r1 - Mathf.Abs(J(0.08f));
                    // Three points along the inner edge, then three back along the outer edge,
                    // tracing the board's outline once around.
                    var pts = new List<Vector2>
                    {
                        RuneCircleModel.Dir(s0) * ro0, RuneCircleModel.Dir(m) * (ro0 - 0.02f), RuneCircleModel.Dir(s1) * ro0,
                        RuneCircleModel.Dir(t1) * (ro1 - Mathf.Abs(J(0.05f))), RuneCircleModel.Dir(m + J(0.06f)) * (ro1 + 0.03f),
                        RuneCircleModel.Dir(t0) * (ro1 - Mathf.Abs(J(0.05f))),
                    };
                    float y1b = y1 + J(0.03f);
                    if (worn)
                    {
                        // Worn boards turn by up to ±0.03 rad about their mid point, using the 2D
                        // rotation below.
                        var tilt = ((float)wear.NextDouble() - 0.5f) * 0.06f;
                        var c = RuneCircleModel.Dir(m) * ((r0 + r1) * 0.5f);
                        for (int k = 0; k < pts.Count; k++)
                        {
                            var d = pts[k] - c;
                            pts[k] = c + new Vector2(d.x * Mathf.Cos(tilt) - d.y * Mathf.Sin(tilt), d.x * Mathf.Sin(tilt) + d.y * Mathf.Cos(tilt));
                        }
                    }
                    RuneCircleModel.Prism(stb, pts, y0, y1b, 0.05f);
                }
            }

            // The bottom: a disc below the water, in its own mesh.
            RuneCircleModel.Prism(bedb, RuneCircleModel.Round(Vector2.zero, WaterRadius + 0.4f, 32), -0.10f, 0.03f, 0.01f);
            // The banks: a ring of boards out to the outer radius.
            Course(14, 1.20f, OuterRadius, 0f, 0.3f, 0f);
            // The stones: a ring up to the wall top, or scattered stones when broken.
            if (!broken) Course(12, WaterRadius, 1.62f, 0.28f, WallTop, 0.5f);
            else for (int i = 0; i < 7; i++)
                {
                    // Scattered stones sit 1.90 to 2.40 from the centre, all outside OuterRadius.
                    var p = RuneCircleModel.Dir((float)wear.NextDouble() * Mathf.PI * 2) * (1.90f + (float)wear.NextDouble() * 0.5f);
                    RuneCircleModel.Prism(stb, RuneCircleModel.Round(p, 0.12f + (float)wear.NextDouble() * 0.06f, 6), 0f, 0.12f + (float)wear.NextDouble() * 0.06f, 0.03f);
                }
            // Moss patches.
            for (int i = 0; i < 11; i++)
            {
                // Moss sits 0.2 to 1.05 from the centre, within the water radius, and its tops
                // stay below WaterY.
                var p = RuneCircleModel.Dir((float)rnd.NextDouble() * Mathf.PI * 2) * (0.2f + (float)rnd.NextDouble() * 0.85f);
                RuneCircleModel.Prism(stb, RuneCircleModel.Round(p, 0.05f + (float)rnd.NextDouble() * 0.06f, 6), 0.02f, 0.06f + (float)rnd.NextDouble() * 0.04f, 0.02f);
            }

            return (stb.ToMesh("fg_pond_stones"), bedb.ToMesh("fg_pond_bed"));
        }

        /// <summary>The water surface: a flat disc at the water level.</summary>
        public static Mesh WaterDisc()
        {
            var b = new MeshBuild();
            int centre = b.Vert(new Vector3(0, WaterY, 0), Vector3.up, new Vector2(.5f, .5f));
            // Index of the first rim vertex; the centre vertex comes before it.
            int outs = b.V.Count;
            for (int i = 0; i < 36; i++)
            {
                float a = i * Mathf.PI * 2 / 36f;
                var p = new Vector3(Mathf.Cos(a) * WaterRadius, WaterY, Mathf.Sin(a) * WaterRadius);
                // UVs scale x and z by 0.4 around 0.5, so the rim at radius 1.24 maps to about
                // 0.004 to 0.996.
                b.Vert(p, Vector3.up, new Vector2(.5f + p.x * .4f, .5f + p.z * .4f));
            }
            // The modulo closes the fan: the last triangle joins rim vertex 35 back to vertex 0.
            for (int i = 0; i < 36; i++) b.Face(centre, outs + i, outs + (i + 1) % 36, Vector3.up);
            return b.ToMesh("fg_pond_water");
        }

        /// <summary>The snap points: the four corners and four sides at the outer radius on
        /// the ground, the centre at the bottom and at the wall top.</summary>
        public static IEnumerable<(string name, Vector3 pos)> SnapPoints()
        {
            float r = OuterRadius;
            // The corner points sit at r·√2 ≈ 2.43 from the centre, outside the round tub; the
            // side points lie on its outer edge.
            yield return ("snap_c0", new Vector3(-r, 0, -r));
            yield return ("snap_c1", new Vector3(r, 0, -r));
            yield return ("snap_c2", new Vector3(r, 0, r));
            yield return ("snap_c3", new Vector3(-r, 0, r));
            yield return ("snap_bottom", new Vector3(0, 0, 0));
            yield return ("snap_top", new Vector3(0, WallTop, 0));
            yield return ("snap_s0", new Vector3(0, 0, -r));
            yield return ("snap_s1", new Vector3(r, 0, 0));
            yield return ("snap_s2", new Vector3(0, 0, r));
            yield return ("snap_s3", new Vector3(-r, 0, 0));
        }

        /// <summary>Every mesh under a state's object.</summary>
        public static IEnumerable<Mesh> AllOf(GameObject state) =>
            state.GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh).Where(x => x != null);
    }
}
