/*
 * Generates every mesh, collider and marker for the camp shelters from a TentKind's sizes, in
 * model space with the floor at y = 0, the ridge along z and the door on the +z gable. Build
 * gathers all geometry into one MeshSet and emits it once, taking either the awning path or the
 * tent path. The tent path stacks cloth, floor, bedrolls, frame and trim; a broken shelter gets
 * lowered cloth, bare bedrolls and fallen poles instead. Colliders and Points are separate entry
 * points that hang named children off a root and reuse Spots, so bed colliders, lie points and
 * stand points share one index order. Ropes lists guy-rope anchor and peg pairs, which RopeAndPeg
 * turns into mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FeelGood.Camp
{
    /// <summary>
    /// Procedural geometry for the camp tents and the awning: cloth, frame, bedrolls, trim, guy ropes, colliders and named points.
    /// </summary>
    internal static class TentModel
    {
        /// <summary>
        /// Distance the gable cloth reaches past each end of the tent along z; the frame, trim,
        /// door rolls, wall colliders, awning posts and rope anchors also reuse it as an 8 cm
        /// offset or thickness.
        /// </summary>
        public const float GableOverhang = 0.08f;

        /// <summary>
        /// Where one bedroll lies and where a character stands beside it.
        /// </summary>
        internal struct Spot
        {
            public Vector3 Bed;   // model coordinates, the floor is y = 0
            public float Yaw;     // local yaw of the bedroll (0 = head forward)
            public Vector3 Stand; // standing point beside the bed

            /// <summary>
            /// Resting point on the bed, 0.3 m toward the head end (local -z, where Bedroll puts
            /// the pillow) and 0.12 m up, turned by the yaw. For Yaw 90 the offset becomes (-0.3,
            /// 0.12, 0), so the left-wall bed at x = -1.8 gives a lie point at x = -2.1.
            /// </summary>
            public Vector3 Lie => Bed + Quaternion.Euler(0f, Yaw, 0f) * new Vector3(0f, 0.12f, -0.3f);
        }

        /// <summary>
        /// Fixed bed layouts keyed by TentKind.Index: index 0 gives one bed, 1 gives two and 2
        /// gives six. Any other index gives an empty array, which means no bedrolls, bed colliders
        /// or lie points. A new array is built on each call.
        /// </summary>
        public static Spot[] Spots(TentKind k)
        {
            int s = k.Index;
            // The single bed sits on the centre line; its stand point is 0.9 m beyond the front
            // end at z = L/2, outside the cloth.
            if (s == 0)      return new[] { new Spot { Bed = new Vector3(0f, 0f, -0.1f), Yaw = 0f, Stand = new Vector3(0f, 0f, k.L * 0.5f + 0.9f) } };
            // Two beds 2.1 m apart with their heads toward the back; each stand point is in the
            // aisle, 0.3 m off the centre line.
            if (s == 1)      return new[] {
                new Spot { Bed = new Vector3(-1.05f, 0f, -0.25f), Yaw = 0f, Stand = new Vector3(-0.3f, 0f, -0.2f) },
                new Spot { Bed = new Vector3(1.05f, 0f, -0.25f), Yaw = 0f, Stand = new Vector3(0.3f, 0f, -0.2f) }
            };
            if (s == 2)
            {
                // three beds along each side wall, heads at the wall
                var l = new List<Spot>();
                // Beds sit at the middle of the length and 1.55 m to either side of it.
                foreach (float z in new[] { -1.55f, 0f, 1.55f })
                {
                    // Yaw 90 on the left and -90 on the right turns each head end toward its own
                    // wall; the stand points are 0.45 m off centre, in the aisle.
                    l.Add(new Spot { Bed = new Vector3(-1.8f, 0f, z), Yaw = 90f, Stand = new Vector3(-0.45f, 0f, z) });
                    l.Add(new Spot { Bed = new Vector3(1.8f, 0f, z), Yaw = -90f, Stand = new Vector3(0.45f, 0f, z) });
                }
                return l.ToArray();
            }
            return new Spot[0];
        }

        // half width / half length of the tent, and how far the eave reaches past the side
        private static float A(TentKind k) => k.W * 0.5f;
        private static float B(TentKind k) => k.L * 0.5f;
        /// <summary>
        /// Wall tents (Hw &gt; 0) get a 14 cm eave past the side wall, tents without walls 6 cm.
        /// </summary>
        private static float Overhang(TentKind k) => k.Hw > 0f ? 0.14f : 0.06f;

        // gable cross-section: full width at and below the wall height, narrowing to zero at the ridge
        private static float GableHalf(float a, float h, float H, float y) => y <= h ? a : Mathf.Max(0f, a * (H - y) / (H - h));

        // height of the roof plane at the eave
        private static float EaveY(TentKind k, float H, float h) => H - (H - h) / A(k) * (A(k) + Overhang(k));

        /// <summary>
        /// Every part is gathered into one MeshSet and handed to Emit, with parent, k.Item and
        /// icon, only after the chosen builder returns. Anything a builder draws therefore goes out
        /// in that single call.
        /// </summary>
        public static void Build(Transform parent, TentKind k, bool broken, bool icon)
        {
            MeshSet m = new MeshSet();
            // Awning is tested first, so the tent path never receives an awning kind.
            if (k.Awning) BuildAwning(m, parent, k, broken, icon);
            else BuildTent(m, parent, k, broken, icon);
            m.Emit(parent, k.Item, icon);
        }

        /// <summary>
        /// Draws a tent whose ridge runs along z. When broken, it stops after the cloth, floor,
        /// bedrolls and two fallen poles, and skips the frame, trim, door rolls and ropes.
        /// </summary>
        private static void BuildTent(MeshSet m, Transform parent, TentKind k, bool broken, bool icon)
        {
            float a = A(k), b = B(k);
            float H = k.Hr, h = k.Hw;
            // Collapsed heights: the ridge drops to 42% of Hr plus 0.2 m and the walls to 35% of
            // Hw. With Hr = 2.4 and Hw = 1.2 that gives H = 1.208 and h = 0.42. Colliders and
            // Ropes read Hr and Hw directly, not these values.
            if (broken) { H = 0.42f * k.Hr + 0.2f; h = k.Hw * 0.35f; }

            Material dye = k.Cloth;
            // The same surfaces go to two builders: the dyed cloth outside and the lining inside.
            Cloth(m.Of(dye), m.Of(CampMats.Lining), k, H, h, broken);

            // Floor is inset 6 cm from each side of the footprint.
            Floor(m.Of(CampMats.Hide), a - 0.06f, b - 0.06f);
            // Runner lies only in standing wall tents, with a half-width of 0.40 m in the largest
            // and 0.26 m otherwise, and stops 7 cm short of each end.
            if (k.Hw > 0 && !broken) Runner(m.Of(k.Trim), k.Index == 2 ? 0.40f : 0.26f, b - 0.07f);

            Material pelt = k.Index == 2 ? CampMats.Lox : CampMats.Wolf;
            // One bedroll per Spot, in the same order used by Colliders and Points.
            foreach (Spot sp in Spots(k)) Bedroll(m, sp, pelt, broken);

            if (broken)
            {
                // Second fallen piece: Pine for index 0, Tarred for index 1, Plank for anything
                // else.
                Material post = k.Index == 0 ? CampMats.Pine : k.Index == 1 ? CampMats.Tarred : CampMats.Plank;
                // poles lying on the ground
                m.Of(CampMats.Pine).Rod(new Vector3(a + 0.30f, 0.05f, -b), new Vector3(a + 0.25f, 0.05f, b), 0.045f, 0.045f, 8, 1f, 0.5f, true);
                // A flat board 16 cm wide lies beside the left side, at most 2.6 m long, turned 8
                // degrees about y.
                m.Of(post).Box(new Vector3(-a - 0.35f, 0.03f, 0f), new Vector3(0.16f, 0.04f, Mathf.Min(k.L, 2.6f)), Quaternion.Euler(0f, 8f, 0f), 0.35f);
                return;
            }

            Frame(m, k, H, h);

            // Wall tents get valances on both eaves, pennants, scalloped trim and shields; tents
            // without walls get the hide roof over the cloth instead.
            if (k.Hw > 0)
            {
                Valance(m.Of(k.Trim), k, H, h, +1f);
                Valance(m.Of(k.Trim), k, H, h, -1f);
                // Pennant root is at the same z as the front staff that Frame puts up, 0.2 m below
                // the staff's top.
                Pennant(m.Of(k.Trim), new Vector3(0.02f, H + 0.72f, b + 0.04f + GableOverhang + 0.035f));
                if (k.Index == 2) Pennant(m.Of(k.Trim), new Vector3(0.02f, H + 0.72f, -(b + 0.04f + GableOverhang + 0.035f))); // back gable too
                WallTentTrim(m, k, H, h);
                Shields(m, k);
            }
            else PeltRoof(m, k, H, h);

            // Door rolls are drawn for both wall tents and wall-less tents.
            DoorRolls(m, k, H, h);

            // Guy ropes and pegs join this mesh only when building an icon.
            if (icon)
                RopeMeshStatic(m, Ropes(k), k);
        }

        // point on one roof slope, with a sag along the sheet
        private static Vector3 RoofPoint(TentKind k, float H, float h, float sd, float x, float z, bool broken)
        {
            // x is the horizontal distance out from the ridge and sd the side sign. The point
            // drops by slope·x from the ridge height and is then pushed against the slope's
            // outward normal by the sag, so the cloth dips inward. The sag is zero at the ridge
            // and at x = a. Past a, in the eave overhang, along is clamped to 1 and the sag stays
            // zero.
            float a = A(k), b = B(k);
            float ov = GableOverhang;
            float slope = (H - h) / a;      // rise per metre of width
            // Sag depth is 0.18 m when broken, else 0.035 + 0.008·L; for example, 0.059 m for a 3
            // m tent.
            float sagDepth = broken ? 0.18f : 0.035f + 0.008f * k.L;
            // Runs from 0 at the back edge of the gable overhang to 1 at the front edge. The sag
            // factor built from it goes from 0.55 at both ends to 1.0 midway.
            float lengthT = Mathf.Clamp01((z + b + ov) / (k.L + 2f * ov));
            float along = Mathf.Clamp01(x / a);          // 0 at ridge, 1 at the side
            float sag = sagDepth * Mathf.Sin(Mathf.PI * along) * (0.55f + 0.45f * Mathf.Sin(Mathf.PI * lengthT));
            // Broken cloth sags unevenly along its length, between 0.5 and 1.5 times as deep.
            // Standing wall tents instead get an extra ripple of up to 1.4 cm, repeating every
            // 0.85 m along z.
            if (broken) sag *= 1f + 0.5f * Mathf.Sin(lengthT * 9f);
            else if (h > 0) sag += 0.014f * Mathf.Sin(Mathf.PI * along) * Mathf.Abs(Mathf.Sin(Mathf.PI * z / 0.85f));
            Vector3 n = new Vector3(sd * slope, 1f, 0f).normalized;
            return new Vector3(sd * x, H - slope * x, z) - n * sag;
        }

        /// <summary>
        /// Builds both roof slopes, the side walls when h &gt; 0, the back gable and the front
        /// gable around the door opening, passing each surface to Lined together with the lining
        /// builder. A broken tent closes the whole front gable instead of leaving a door.
        /// </summary>
        private static void Cloth(MeshBuild m, MeshBuild inner, TentKind k, float H, float h, bool broken)
        {
            float a = A(k), b = B(k);
            float ov = Overhang(k);
            float gz = GableOverhang;
            float slope = (H - h) / a;
            // Texture tile size in metres: 1.0 for index 2, 0.8 for index 0, 1.1 otherwise.
            float tile = k.Index == 2 ? 1f : k.Index == 0 ? 0.8f : 1.1f;

            // Two sides: outside (dyed cloth) and inside (lining).
            int rows = Mathf.CeilToInt((k.L + 2f * gz) / 0.14f);
            // Rows are about 0.14 m apart over the full length including overhangs, with at least
            // four columns about 0.20 m apart from ridge to eave edge.
            int across = Mathf.Max(4, Mathf.CeilToInt((a + ov) / 0.20f));
            for (int side = -1; side <= 1; side += 2)
            {
                // Copied into a per-iteration local so each lambda captures its own side value.
                float sd = side;
                // u runs from the ridge (0) out to the eave edge a + ov, and v runs from the back
                // overhang edge to the front one.
                m.Lined(inner, across, rows,
                    (u, v) => RoofPoint(k, H, h, sd, u * (a + ov), -b - gz + v * (k.L + 2f * gz), broken),
                    (u, v, p) =>
                    {
                        // V coordinate is the distance down the slope, the horizontal distance
                        // times sqrt(1 + slope²), so steep roofs do not stretch the texture.
                        float slen = Mathf.Sqrt(1f + slope * slope);
                        return new Vector2(p.z / tile, u * (a + ov) * slen / tile);
                    },
                    _ => new Vector3(sd * slope, 1f, 0f));

                // side wall
                if (h > 0)
                    m.Lined(inner, Mathf.CeilToInt(k.L / 0.10f), 6,
                        (u, v) =>
                        {
                            // Wall covers the tent length without the gable overhang, from 6 cm
                            // below ground up to the wall top h.
                            float z = -b + u * k.L;
                            float y = -0.06f + v * (h + 0.06f);
                            // Wall bows inward by up to 2.5 cm at mid height (10 cm when broken),
                            // and the next line adds a 1.6 cm ripple repeating every 0.55 m along
                            // z. WallTentTrim repeats this shape so its band sits on the wall.
                            float x = a - 0.025f * Mathf.Sin(Mathf.PI * v) * (broken ? 4f : 1f);
                            x += 0.016f * Mathf.Sin(Mathf.PI * v) * Mathf.Sin(z * 2f * Mathf.PI / 0.55f);
                            return new Vector3(sd * x, y, z);
                        },
                        (u, v, p) => new Vector2(p.z / tile, (p.y + 0.06f) / tile),
                        _ => new Vector3(sd, 0f, 0f));
            }

            // back gable
            Gable(m, inner, k, H, h, -b, 0f, H, tile);

            // front gable: side panels beside the door and the part above it
            float dt = k.DoorHalf;
            // Roof height above the door edge x = dt; for a = 1.5, H = 2.4, h = 1.2 and dt = 0.5
            // it is 2.0 m. A door at least as wide as the tent gives 0, and then there are no side
            // panels.
            float dtop = dt >= a ? 0f : H - dt * (H - h) / a;
            float top = Mathf.Min(k.DoorTop, dtop);
            if (broken)
            {
                // A broken tent gets a closed front gable, with no opening and no panel above it.
                Gable(m, inner, k, H, h, b, 0f, H, tile);
                return;
            }
            if (top > 0f)
            {
                // One panel on each side of the opening, running from the door edge dt out to the
                // gable width at each height.
                for (int c = -1; c <= 1; c += 2)
                {
                    float sd = c;
                    m.Lined(inner, 4, 8,
                        (u, v) =>
                        {
                            float y = -0.06f + v * (top + 0.06f);
                            float hw = GableHalf(a, h, H, y);
                            // Where the gable is narrower than the door (hw < dt), Max holds x at
                            // dt, so that row shrinks to zero width instead of crossing into the
                            // opening.
                            float x = Mathf.Lerp(dt, Mathf.Max(dt, hw), u);
                            return new Vector3(sd * x, y, b);
                        },
                        (u, v, p) => new Vector2(p.x / tile, (p.y + 0.06f) / tile),
                        _ => Vector3.forward);
                }
            }
            // Panel above the door runs from DoorTop to the ridge and is skipped once DoorTop
            // reaches H.
            if (k.DoorTop < H)
            {
                Gable(m, inner, k, H, h, b, k.DoorTop, H, tile);
            }
        }

        // one gable face between two heights, bulging slightly outward
        private static void Gable(MeshBuild m, MeshBuild inner, TentKind k, float H, float h, float z, float y0, float y1, float tile)
        {
            // Fills the gable at z between heights y0 and y1, taking its width at each height from
            // GableHalf: full width 2a up to h, then narrowing to a point at H.
            float a = A(k);
            if (y0 <= 0f) y0 = -0.06f; // to 6 cm below the ground
            // At least 3 rows about 0.25 m apart and at least 4 columns about 0.30 m apart across
            // the full width W.
            int rows = Mathf.Max(3, Mathf.CeilToInt((y1 - y0) / 0.25f));
            int across = Mathf.Max(4, Mathf.CeilToInt(k.W / 0.30f));
            m.Lined(inner, across, rows,
                (u, v) =>
                {
                    float y = Mathf.Lerp(y0, y1, v);
                    // Heights below ground are clamped to 0 so the sunken strip keeps the full
                    // width.
                    float hh = GableHalf(a, h, H, Mathf.Max(0f, y));
                    float xx = (-1f + 2f * u) * hh;
                    // Outward bulge of up to 3 cm, largest at mid-width and at half the ridge
                    // height. Sign(z) pushes it backward on the back gable and forward on the
                    // front one.
                    float bulge = 0.03f * Mathf.Sin(Mathf.PI * u) * Mathf.Sin(Mathf.PI * Mathf.Clamp01(y / H)) * Mathf.Sign(z);
                    return new Vector3(xx, y, z + bulge);
                },
                (u, v, p) => new Vector2(p.x / tile, (p.y + 0.06f) / tile),
                _ => new Vector3(0f, 0f, Mathf.Sign(z)));
        }

        private static void Floor(MeshBuild m, float hx, float hz)
        {
            // Cell counts round up to an even number of cells no wider than 0.5 m. The floor lies
            // at 1.8 cm, under the runner at 3.2 cm.
            m.Grid(Mathf.CeilToInt(hx / 0.5f) * 2, Mathf.CeilToInt(hz / 0.5f) * 2,
                (u, v) => new Vector3(Mathf.Lerp(-hx, hx, u), 0.018f, Mathf.Lerp(-hz, hz, v)),
                (u, v, p) => new Vector2(p.x / 1.1f, p.z / 1.1f));
        }

        private static void Runner(MeshBuild m, float hw, float hz)
        {
            // Both UV axes are scaled by the runner's full width, so the pattern repeats every
            // 2·hw along z.
            float w = 2f * hw;
            m.Grid(2, Mathf.CeilToInt(hz / 0.25f),
                (u, v) => new Vector3(Mathf.Lerp(-hw, hw, u), 0.032f, Mathf.Lerp(-hz, hz, v)),
                (u, v, p) => new Vector2(p.z / w, (p.x + hw) / w));
        }

        // mattress, pillow and a fur cover on top
        private static void Bedroll(MeshSet m, Spot s, Material pelt, bool broken)
        {
            // Every part is placed from the bed centre and turned by the bed yaw, which makes
            // local -z the head end.
            Quaternion ro = Quaternion.Euler(0f, s.Yaw, 0f);
            Vector3 c = s.Bed;
            MeshBuild ticking = m.Of(CampMats.Ticking);
            // Mattress and pillow are the only parts a broken tent keeps; the fur is skipped.
            ticking.Box(c + new Vector3(0f, 0.05f, 0f), new Vector3(0.82f, 0.07f, 1.98f), ro, 1.1f);
            Vector3 head = c + ro * new Vector3(0f, 0.15f, -0.78f);
            ticking.Rod(head + ro * new Vector3(-0.34f, 0f, 0f), head + ro * new Vector3(0.34f, 0f, 0f), 0.075f, 0.075f, 12, 1f, 1.2f, true); // pillow
            if (broken) return;

            MeshBuild fur = m.Of(pelt);
            // Seed taken from the bed position gives each fur its own wobble, so beds in one tent
            // differ.
            float seed = s.Bed.x * 3.1f + s.Bed.z * 1.7f;
            int rows = 10, along = 40;
            fur.Grid(rows, along,
                (uu, vv) =>
                {
                    // Two Gaussian bumps near 13% and 84% of the length widen the fur by up to 9
                    // cm there, on a base half-width of 0.47 m.
                    float bump = 0.09f * (Mathf.Exp(-Mathf.Pow((vv - 0.13f) / 0.06f, 2f)) + Mathf.Exp(-Mathf.Pow((vv - 0.84f) / 0.06f, 2f)));
                    float halfw = 0.47f + bump + 0.025f * Mathf.Sin(vv * 19f + seed) + 0.018f * Mathf.Sin(vv * 83f + uu * 2f);
                    float px = (uu - 0.5f) * 2f * halfw;
                    // Local z runs from -0.55 at vv = 0 to 0.95 at vv = 1, with the ends shifted
                    // by up to 5.5 cm. The fur therefore leaves the pillow at -0.78 uncovered.
                    float z = -0.55f + vv * 1.5f + (vv - 0.5f) * 0.11f * Mathf.Abs(Mathf.Sin(uu * 13f + seed));
                    // edges laid down
                    float ax = Mathf.Abs(px);
                    float drop = 0.102f + 0.012f * Mathf.Sin(uu * 11f + vv * 7f) * Mathf.Sin(vv * 23f);
                    // Beyond 0.41 m from the centre line the height falls linearly over 10 cm,
                    // from about 10 cm down to 2.4 cm, so the fur edges lie lower than its top.
                    if (ax > 0.41f) drop = Mathf.Lerp(drop, 0.024f, Mathf.Clamp01((ax - 0.41f) / 0.10f));
                    return c + ro * new Vector3(px, drop, z);
                },
                (uu, vv, p) =>
                {
                    // UVs come from the point turned back into the bed's own frame, so the texture
                    // follows the bed at any yaw.
                    Vector3 loc = Quaternion.Inverse(ro) * (p - c);
                    return new Vector2(loc.x / 0.80f, loc.z / 0.80f);
                });
        }

        // overlapping rows of hides on each roof slope, with a lashed ridge
        private static void PeltRoof(MeshSet m, TentKind k, float H, float h)
        {
            // Lays three overlapping rows of hide on each slope over the cloth, then a leather
            // ridge cover with rope lashings. Only tents without walls reach this, so the slope
            // comes from the standing heights.
            float a = A(k), b = B(k), ov = Overhang(k);
            float gz = GableOverhang;
            float wide = a + ov;
            float slope = (H - h) / a;
            float slen = Mathf.Sqrt(1f + slope * slope);
            float len = k.L + 2f * gz + 0.02f;
            for (int sd = -1; sd <= 1; sd += 2)
            {
                Vector3 outn = new Vector3(sd * slope, 1f, 0f).normalized;
                for (int part = 0; part < 3; part++)
                {
                    int pr = part;
                    // adjacent rows overlap by 9%
                    float u0 = Mathf.Max(0f, (pr / 3f - 0.09f) * wide), u1 = (pr + 1) / 3f * wide;
                    // Middle row uses the darker deer material; each row has a column about every
                    // 3.5 cm along the length and 5 rows across.
                    m.Of(pr == 1 ? CampMats.DeerDark : CampMats.Deer).Grid(Mathf.CeilToInt(len / 0.035f), 5,
                        (u, v) =>
                        {
                            float zz = -b - gz - 0.01f + u * len;
                            // ragged lower edge of each row
                            float furSag = 0.07f * Mathf.Abs(Mathf.Sin(zz * 17f + pr * 2.1f + sd)) + 0.035f * Mathf.Abs(Mathf.Sin(zz * 53f + pr * 5f));
                            // Lower edge reaches past u1 by the ragged sag minus 3 cm, so it ends
                            // anywhere from 3 cm short to 7.5 cm beyond.
                            float across = Mathf.Lerp(u0, u1 + furSag - 0.03f, v);
                            // Rows are lifted off the cloth by 0.6 cm at their top and 4.6 cm at
                            // their lower edge, so each row's lower edge lies over the top of the
                            // next row down the slope.
                            return RoofPoint(k, H, h, sd, across, zz, false)
                                 + outn * (0.006f + 0.040f * v);
                        },
                        (u, v, p) => new Vector2(p.z / 0.80f + pr * 0.37f, Mathf.Abs(p.x) * slen / 0.80f),
                        twoSided: true);
                }
            }
            // Ridge cover and lashings run 2 cm past both gable overhangs. The cover has a radius
            // of 5.8 cm and sits just above the ridge, and the lashings at 6.6 cm wrap over it.
            float seamX = b + gz + 0.02f;
            m.Of(CampMats.Leather).Rod(new Vector3(0f, H + 0.022f, -seamX), new Vector3(0f, H + 0.022f, seamX), 0.058f, 0.058f, 12, 1f, 0.9f, true); // ridge cover
            // Lashings start 16 cm in from the back end and repeat every 27 cm while they are more
            // than 10 cm from the front end.
            for (float z = -seamX + 0.16f; z < seamX - 0.1f; z += 0.27f)
                m.Of(CampMats.Rope).Rod(new Vector3(0f, H + 0.022f, z), new Vector3(0f, H + 0.022f, z + 0.03f), 0.066f, 0.066f, 12, 1f, 4f, false);
        }

        // scalloped trim along the gable edges, the wall bottoms, the back and over the door
        private static void WallTentTrim(MeshSet m, TentKind k, float H, float h)
        {
            // Adds four scalloped strips under the gable roof edges, bands along the bottom of
            // both side walls and the back gable, and a strip over the door, all in the trim
            // builder.
            float a = A(k), b = B(k);
            float wide = a + Overhang(k);
            float gz = GableOverhang;
            float slope = (H - h) / a;
            float slen = Mathf.Sqrt(1f + slope * slope);
            MeshBuild trim = m.Of(k.Trim);
            for (int edge = -1; edge <= 1; edge += 2)
                for (int sd = -1; sd <= 1; sd += 2)
                {
                    // Loops over front and back gable (edge) and left and right half (sd); the
                    // values are copied into locals so each lambda keeps its own.
                    int end = edge, sign = sd;
                    trim.Grid(Mathf.CeilToInt(wide * slen / 0.035f), 3,
                        (u, v) =>
                        {
                            float along = u * wide;
                            // Scallop depth ranges from 10 to 19 cm, with one scallop every 0.30 m
                            // of slant length.
                            float scallop = Mathf.Abs(Mathf.Sin(Mathf.PI * along * slen / 0.30f));
                            float down = 0.10f + 0.09f * Mathf.Sqrt(scallop);
                            return new Vector3(sign * along, H - slope * along - 0.012f - v * down, end * (b + gz + 0.004f + 0.008f * v));
                        },
                        (u, v, p) =>
                        {
                            // UV turns the point into the slope's own axes: the first coordinate
                            // is distance along the slope and the second is perpendicular to it,
                            // both in 0.32 m tiles.
                            float along = Mathf.Abs(p.x), vert = p.y - H;
                            return new Vector2((along - slope * vert) / slen / 0.32f, 1f + (slope * along + vert) / slen / 0.32f);
                        }, true);
                }
            // along the bottom of both side walls
            for (int sd = -1; sd <= 1; sd += 2)
            {
                int sign = sd;
                trim.Grid(Mathf.CeilToInt(k.L / 0.10f), 2,
                    (u, v) =>
                    {
                        float z = -b + u * k.L;
                        float height = 0.22f - v * 0.22f;
                        // Same bulge formula as the side wall in Cloth plus 1.2 cm outward, so the
                        // 22 cm band follows the standing wall surface.
                        float bulge = Mathf.Sin(Mathf.PI * (height + 0.06f) / (h + 0.06f));
                        float x = a - 0.025f * bulge + 0.016f * bulge * Mathf.Sin(z * 2f * Mathf.PI / 0.55f) + 0.012f;
                        return new Vector3(sign * x, height, z);
                    },
                    (u, v, p) => new Vector2(p.z / 0.32f, 1f - (0.22f - p.y) / 0.32f), true);
            }
            // along the bottom of the back gable
            trim.Grid(Mathf.CeilToInt(k.W / 0.2f), 2,
                (u, v) => new Vector3(Mathf.Lerp(-a, a, u), 0.22f - v * 0.22f, -b - 0.018f),
                (u, v, p) => new Vector2(p.x / 0.32f, 1f - (0.22f - p.y) / 0.32f), true);
            // over the door
            float stripHalf = k.DoorHalf + 0.06f;
            // Strip top sits 17 cm above the lower of DoorTop and the roof height at DoorHalf + 6
            // cm. The next line narrows the strip so its ends stay 2 cm inside the roof line at
            // that height. For a = 1.5, H = 2.4, h = 1.2, DoorHalf 0.5 and DoorTop 1.9, top = 2.07
            // and half = min(0.56, 0.3925) = 0.3925.
            float top = Mathf.Min(k.DoorTop, H - stripHalf * slope) + 0.17f;
            float half = Mathf.Min(stripHalf, (H - top) / slope - 0.02f);
            trim.Grid(Mathf.CeilToInt(2f * half / 0.035f), 3,
                (u, v) =>
                {
                    float xx = Mathf.Lerp(-half, half, u);
                    // Scallops repeat every 0.26 m, 12 cm deep plus up to GableOverhang, so up to
                    // 20 cm.
                    float depth = 0.12f + GableOverhang * Mathf.Sqrt(Mathf.Abs(Mathf.Sin(Mathf.PI * (xx + half) / 0.26f)));
                    return new Vector3(xx, top - v * depth, b + 0.045f);
                },
                (u, v, p) => new Vector2(p.x / 0.32f, 1f - (top - p.y) / 0.32f), true);

        }

        /// <summary>
        /// Places round shields on wall tents: one on each side of the door on the front gable,
        /// plus side-wall shields, either one at mid length for smaller tents or three per side for
        /// the largest.
        /// </summary>
        private static void Shields(MeshSet m, TentKind k)
        {
            float a = A(k), b = B(k);
            bool third = k.Index == 2;
            float halfSpan = third ? 1.9f : 1.17f;
            foreach (float sd in new[] { -1f, 1f })
            {
                // Left shields are red; right ones are blue on the largest tent and red otherwise.
                Material dye = sd < 0 ? CampMats.RedDye : third ? CampMats.BlueDye : CampMats.RedDye;
                Material other = CampMats.Lining;
                // one on the front gable on each side of the door
                Vector3 p = new Vector3(sd * halfSpan, third ? 1.05f : 0.9f, b + 0.045f);
                Shield(m, p, Vector3.forward, 0.30f, dye, other);
                if (!third)
                {
                    Shield(m, new Vector3(sd * (a + 0.002f), 0.78f, 0f), new Vector3(sd, 0f, 0f), 0.32f, dye, other);
                }
                else
                {
                    // three along each side wall, alternating colours
                    int bi = 0;
                    // Side shields sit at the middle and at 62% of the half-length either way. The
                    // colour test gives red, blue, red on the left and blue, red, blue on the
                    // right, so facing shields always differ.
                    foreach (float z in new[] { -b * 0.62f, 0f, b * 0.62f })
                        Shield(m, new Vector3(sd * (a + 0.002f), 0.95f, z), new Vector3(sd, 0f, 0f), 0.34f, (bi++ % 2 == 0) == (sd < 0) ? CampMats.RedDye : CampMats.BlueDye, CampMats.Lining);
                }
            }
        }

        // round shield: plank disc, eight painted segments, rim and boss
        private static void Shield(MeshSet m, Vector3 c, Vector3 n, float r, Material paint, Material other)
        {
            // right lies in the shield face, across n; with up it spans the plane that Rim walks
            // round, so Rim(ang) is a unit vector in the face.
            Vector3 right = Vector3.Cross(Vector3.up, n).normalized;
            Vector3 Rim(float ang) => right * Mathf.Cos(ang) + Vector3.up * Mathf.Sin(ang);
            // Plank disc 3.2 cm thick, running from c out along n; the paint, rim and boss all sit
            // in front of it.
            m.Of(CampMats.Plank).Rod(c, c + n * 0.032f, r, r, 24, 1f, 1.2f, true);
            // One UV function is created on the first segment and reused for the other seven. It
            // maps points by their offset along right and up from the centre, in 0.8 m tiles.
            Func<float, float, Vector3, Vector2> faceUv = null;
            for (int q = 0; q < 8; q++)
            {
                int seg = q;
                // Eight 45-degree segments alternate paint and other, reaching from 7 cm out to r
                // - 1.2 cm. They stand 5.8 cm off c at the centre and 3.6 cm at the edge, giving a
                // slight dome.
                m.Of(seg % 2 == 0 ? paint : other).Grid(4, 3,
                    (u, v) => c + n * (0.036f + 0.022f * (1f - v)) + Rim((seg + u) * Mathf.PI / 4f) * Mathf.Lerp(0.07f, r - 0.012f, v),
                    faceUv ?? (faceUv = (u, v, p) => new Vector2(Vector3.Dot(p - c, right) / 0.8f, (p.y - c.y) / 0.8f)), true);
            }
            MeshBuild tarred = m.Of(CampMats.Tarred);
            // Rim is made of 24 straight pieces, each spanning 15 degrees of the circle.
            for (int i = 0; i < 24; i++)
                tarred.Rod(c + n * 0.035f + Rim(i * Mathf.PI / 12f) * r, c + n * 0.035f + Rim((i + 1) * Mathf.PI / 12f) * r, 0.022f, 0.022f, 7, 1f, 1.2f, false); // rim
            tarred.Ellipsoid(c + n * 0.055f, new Vector3(0.085f, 0.085f, 0.05f), Quaternion.LookRotation(n), 14, 8); // boss
        }

        /// <summary>
        /// Draws the wooden frame with a pole thickness gw that depends on size. Every tent gets a
        /// ridgepole. Wall-less tents then get crossed end poles and stop, while wall tents get
        /// corner posts, barge boards, wall plates and pennant staffs.
        /// </summary>
        private static void Frame(MeshSet m, TentKind k, float H, float h)
        {
            float a = A(k), b = B(k);
            float ov = Overhang(k);
            float gz = GableOverhang;
            float gw = k.Index == 0 ? 0.035f : k.Index == 1 ? 0.05f : 0.06f;
            MeshBuild wood = m.Of(CampMats.Pine);
            // Ridgepole sits just under the cloth ridge, its top at H - 1.2 cm, and reaches 6 cm
            // past both gable overhangs.
            wood.Rod(new Vector3(0f, H - gw - 0.012f, -b - gz - 0.06f), new Vector3(0f, H - gw - 0.012f, b + gz + 0.06f), gw, gw, 10, 1f, 0.5f, true); // ridgepole
            if (k.Hw <= 0)
            {
                // crossed poles at each end, lashed above the ridge
                foreach (float endSign in new[] { -1f, 1f })
                {
                    float endZ = endSign * (b + gz + 0.035f);
                    foreach (float side in new[] { -1f, 1f })
                    {
                        float ez = endZ + side * 0.03f; // 6 cm apart
                        // LerpUnclamped with 1.24 carries each pole 24% past the lashing point (0,
                        // H + 0.1). For H = 1.6 the top ends at y = -0.1 + 1.24·1.8 = 2.132, on
                        // the far side of the centre line, so the two poles cross above the ridge.
                        Vector3 eave = new Vector3(side * (a + ov + 0.05f), -0.1f, ez), staked = Vector3.LerpUnclamped(eave, new Vector3(0f, H + 0.1f, ez), 1.24f);
                        wood.Rod(eave, staked, gw * 1.15f, gw * 0.85f, 10, 1f, 0.5f, true);
                        wood.Ellipsoid(staked, new Vector3(gw * 1.25f, gw * 1.25f, gw * 1.25f), Quaternion.identity, 10, 6);
                    }
                    // A 15 cm lashing at each end's crossing point.
                    m.Of(CampMats.Rope).Rod(new Vector3(0f, H + 0.1f, endZ - 0.075f), new Vector3(0f, H + 0.1f, endZ + 0.075f), 0.062f, 0.062f, 12, 1f, 4f, true);
                }
                return;
            }
            // Barge boards are Tarred for index 1 and Plank otherwise.
            Material boardMat = k.Index == 1 ? CampMats.Tarred : CampMats.Plank;
            MeshBuild boards = m.Of(boardMat);
            float slope = (H - h) / a;
            float eaveY = EaveY(k, H, h);
            foreach (float sd in new[] { -1f, 1f })
            {
                // In this loop sd picks the front or back end (z) and end picks the side (x).
                float endZ = sd * (b + 0.04f);
                for (int end = -1; end <= 1; end += 2)
                {
                    // corner post from the ground to the wall top
                    wood.Rod(new Vector3(end * (a + 0.04f), -0.1f, endZ), new Vector3(end * (a + 0.04f), h + 0.02f, endZ), gw * 0.8f, gw * 0.8f, 8, 1f, 0.5f, true);
                }
                foreach (float right in new[] { -1f, 1f })
                {
                    // barge board along the gable edge, the right one set a little further out
                    float seamZ = endZ + Mathf.Sign(endZ) * (gz + 0.01f + (right > 0f ? 0.047f : 0f));
                    Vector3 eave = new Vector3(right * (a + ov + 0.04f), eaveY - 0.06f, seamZ);
                    // Direction runs up the slope toward the centre. len is the slant run from the
                    // board's foot to the ridge plus 0.62 m, so each board passes the ridge and
                    // crosses its partner.
                    Vector3 along = new Vector3(-right, slope, 0f).normalized;
                    float len = (a + ov + 0.04f) * Mathf.Sqrt(1f + slope * slope) + 0.62f;
                    Vector3 mid = eave + along * (len * 0.5f) + new Vector3(0f, 0.09f, 0f);
                    // Box is turned so its local x runs along the slope, making size.x the board
                    // length.
                    Quaternion ro = Quaternion.FromToRotation(Vector3.right, along);
                    boards.Box(mid, new Vector3(len, 0.17f, 0.045f), ro, 0.35f);
                    // rounded end past the ridge
                    Vector3 tip = eave + along * len + new Vector3(0f, 0.09f, 0f);
                    boards.Ellipsoid(tip, new Vector3(0.12f, 0.10f, 0.035f), ro, 10, 6);
                }
            }
            foreach (float sd in new[] { -1f, 1f })
            {
                // wall plate along the top of each side wall
                wood.Rod(new Vector3(sd * (a - 0.04f), h - 0.04f, -b), new Vector3(sd * (a - 0.04f), h - 0.04f, b), gw * 0.7f, gw * 0.7f, 8, 1f, 0.5f, true);
            }
            // Only the largest tent gets a back staff, matching the second pennant in BuildTent.
            if (k.Index == 2)
            {
                // pennant staff on the back gable
                float pz = -(b + 0.04f + gz + 0.035f);
                wood.Rod(new Vector3(0f, H - 0.15f, pz), new Vector3(0f, H + 0.92f, pz), 0.022f, 0.018f, 8, 1f, 0.6f, true);
                wood.Ellipsoid(new Vector3(0f, H + 0.94f, pz), new Vector3(0.035f, 0.035f, 0.035f), Quaternion.identity, 8, 5);
            }
            // pennant staff on the front gable
            float zf = b + 0.04f + gz + 0.035f;
            // Front staff runs from 15 cm below the ridge to 92 cm above it, at the same z as the
            // pennant in BuildTent.
            wood.Rod(new Vector3(0f, H - 0.15f, zf), new Vector3(0f, H + 0.92f, zf), 0.022f, 0.018f, 8, 1f, 0.6f, true);
            wood.Ellipsoid(new Vector3(0f, H + 0.94f, zf), new Vector3(0.035f, 0.035f, 0.035f), Quaternion.identity, 8, 5);
        }

        // scalloped valance hanging from the eave along one side
        private static void Valance(MeshBuild m, TentKind k, float H, float h, float side)
        {
            // Hangs a scalloped strip from the eave along the whole length, including the gable
            // overhangs, on the side given by side (+1 or -1).
            float a = A(k), b = B(k);
            float wide = a + Overhang(k);
            float gz = GableOverhang;
            float ye = EaveY(k, H, h);
            // Sits 6 mm outside the eave edge, and its lower edge tilts another 1 cm outward.
            float x = side * (wide + 0.006f);
            float len = k.L + 2f * gz;
            int along = Mathf.CeilToInt(len / 0.035f);
            m.Grid(along, 3,
                (u, v) =>
                {
                    float zz = -b - gz + u * len;
                    float scallop = Mathf.Abs(Mathf.Sin(Mathf.PI * (zz + b + gz) / 0.36f));
                    // Scallops 13 to 25 cm deep, one every 0.36 m, counted from the back edge so
                    // both sides match.
                    float down = 0.13f + 0.12f * Mathf.Sqrt(scallop);
                    return new Vector3(x + side * 0.01f * v, ye + 0.01f - v * down, zz);
                },
                (u, v, p) => new Vector2(p.z / 0.32f, 1f - (ye + 0.01f - p.y) / 0.32f), true);
        }

        // triangular pennant
        private static void Pennant(MeshBuild m, Vector3 at)
        {
            // Triangle pointing along +x from at. It is 34 cm tall at the staff and narrows to a
            // point 0.62 m out, with a sideways wave in z that grows toward the tip.
            m.Grid(8, 2,
                (u, v) =>
                {
                    float len = 0.62f * u;
                    float half = 0.17f * (1f - u);
                    float y = (v - 0.5f) * 2f * half;
                    float wave = 0.04f * Mathf.Sin(u * 5f) * u;
                    return at + new Vector3(len, y, wave);
                },
                (u, v, p) => new Vector2(u * 0.62f / 0.32f, 0.3f + v * 0.34f / 0.32f), true);
        }

        // rolled-up door flaps with ties
        private static void DoorRolls(MeshSet m, TentKind k, float H, float h)
        {
            // Draws the rolled-back door cloth at the front in the tent's dye, with two rope ties
            // on each roll.
            float a = A(k), b = B(k);
            MeshBuild cloth = m.Of(k.Cloth);
            MeshBuild rope = m.Of(CampMats.Rope);
            if (k.Hw <= 0f)
            {
                // Without walls, each roll runs diagonally from a low point outside the door edge
                // up to near the top centre, tapering from 7 to 5 cm.
                foreach (float left in new[] { -1f, 1f })
                {
                    Vector3 lift = new Vector3(left * 0.12f, k.DoorTop + 0.02f, b + 0.07f);
                    Vector3 foot = new Vector3(left * (k.DoorHalf + 0.07f), 0.18f, b + 0.07f);
                    cloth.Rod(foot, lift, 0.07f, 0.05f, 10, 1f, 0.9f, true);
                    foreach (float f in new[] { 0.30f, 0.70f })
                    {
                        Vector3 tie = Vector3.Lerp(foot, lift, f);
                        Vector3 along = (lift - foot).normalized;
                        // Tie radius falls with f: 0.072 at 30% and 0.064 at 70% of the way up.
                        // Each tie is 4 cm long along the roll.
                        rope.Rod(tie - along * 0.02f, tie + along * 0.02f, 0.072f - 0.02f * f + 0.006f, 0.072f - 0.02f * f + 0.006f, 10, 1f, 4f, true);
                    }
                }
                return;
            }
            // Wall tents get upright rolls at DoorHalf + 8 cm from the centre. They rise from 0.35
            // m to the lower of DoorTop and the roof height there, less 8 cm.
            float door = k.DoorHalf + GableOverhang;
            float top = Mathf.Min(k.DoorTop, H - door * (H - h) / a) - GableOverhang;
            foreach (float left in new[] { -1f, 1f })
            {
                Vector3 floor = new Vector3(left * door, 0.35f, b + 0.07f), lift = new Vector3(left * door, top, b + 0.07f);
                cloth.Rod(floor, lift, 0.085f, 0.085f, 12, 1f, 0.9f, true);
                foreach (float f in new[] { 0.30f, 0.75f })
                {
                    Vector3 p = Vector3.Lerp(floor, lift, f);
                    // Ties are 4.4 cm tall with radius 0.093, around the 0.085 roll.
                    rope.Rod(p - Vector3.up * 0.022f, p + Vector3.up * 0.022f, 0.093f, 0.093f, 12, 1f, 4f, true);
                }
            }
        }

        // ========== awning ==========
        private static float AwningY(TentKind k, float z) { float az = k.L * 0.5f - 0.25f; return k.Back + (z + az) * (k.Front - k.Back) / (2f * az); }

        /// <summary>
        /// Point on the back sheet. Its top follows the roof height at z = -L/2, and its lower edge
        /// hangs at 0.80 to 1.08 m in three arches across the width. It sits 3 cm behind the sheet
        /// end at the top and 15 cm at the bottom, with nine folds of up to 6.5 cm that deepen
        /// downward.
        /// </summary>
        private static Vector3 BackPoint(TentKind k, float u, float v)   // u across the opening, v down the back sheet
        {
            float ax = k.W * 0.5f, az = k.L * 0.5f;
            float hemY = 0.80f + 0.28f * Mathf.Abs(Mathf.Sin(u * 3f * Mathf.PI));
            float y = Mathf.Lerp(AwningY(k, -az), hemY, v);
            float z = -az - 0.03f - 0.12f * v + 0.065f * Mathf.Sin(u * 18f * Mathf.PI) * Mathf.Sin(v * Mathf.PI * 0.5f);
            return new Vector3(Mathf.Lerp(-ax, ax, u), y, z);
        }

        /// <summary>
        /// Builds the open awning. AwningY gives the roof height by z: linear from k.Back at the
        /// back posts (z = -az) to k.Front at the front posts, and extended past them. For L = 4,
        /// Back 1.8 and Front 2.2 it is 2.0 at z = 0 and about 1.771 at z = -2.
        /// </summary>
        private static void BuildAwning(MeshSet m, Transform parent, TentKind k, bool broken, bool icon)
        {
            // Posts stand 25 cm inside the edges (ax, az), while the cloth reaches the full
            // half-extents (xs, zs).
            float ax = k.W * 0.5f - 0.25f, az = k.L * 0.5f - 0.25f;
            float xs = k.W * 0.5f, zs = k.L * 0.5f;

            // roof sheet, sagging between the ropes
            Vector3 Sheet(float x, float z) => new Vector3(x, AwningY(k, z) - 0.12f * Mathf.Sin(Mathf.PI * Mathf.Clamp01((x + xs) / (2f * xs))) * Mathf.Abs(Mathf.Sin(2 * Mathf.PI * Mathf.Clamp01((z + az) / (2f * az)))), z);
            // Scallop depth ranges from 13 to 25 cm, repeating every 0.36 m. Sheet sags by up to
            // 12 cm, with no sag at the side edges, over z = -az, 0 and az where the cross beams
            // run, or beyond ±az because of the clamp.
            float Scallop(float along) => 0.13f + 0.12f * Mathf.Sqrt(Mathf.Abs(Mathf.Sin(Mathf.PI * along / 0.36f)));

            if (broken)
            {
                // collapsed cloth on the ground and two fallen poles
                float slope = 0.39999998f / (2f * az);
                m.Of(k.Cloth).Grid(Mathf.CeilToInt(k.W / 0.2f), Mathf.CeilToInt(k.L / 0.2f),
                    (u, v) =>
                    {
                        float x = Mathf.Lerp(-xs, xs, u);
                        float z = Mathf.Lerp(-zs, zs, v);
                        // Collapsed cloth rises linearly with z from 0.5 m at z = -az, dips up to
                        // 0.3 m in the middle and ripples by up to 0.25 m, but never goes below 6
                        // cm.
                        float y = 0.5f + (z + az) * slope - 0.3f * Mathf.Sin(Mathf.PI * u) * Mathf.Sin(Mathf.PI * v);
                        return new Vector3(x, Mathf.Max(0.06f, y - 0.25f * Mathf.Sin(u * 7f + v * 3f)), z);
                    },
                    (u, v, p) => new Vector2(p.x / 1.1f, p.z / 1.1f), true);
                m.Of(CampMats.Pine).Rod(new Vector3(-xs - 0.3f, 0.05f, -zs), new Vector3(-xs - 0.2f, 0.05f, zs), 0.055f, 0.055f, 8, 1f, 0.5f, true);
                m.Of(CampMats.Pine).Rod(new Vector3(xs + 0.3f, 0.05f, -zs + 0.4f), new Vector3(xs + 0.4f, 0.05f, zs), 0.055f, 0.055f, 8, 1f, 0.5f, true);
                return;
            }

            MeshBuild lining = m.Of(CampMats.AwningLining);
            // Five strips across the width alternate Leather and Hide, each passed to Lined with
            // the AwningLining builder as its second side.
            for (int i = 0; i < 5; i++)
            {
                float x0 = -xs + 2f * xs * i / 5f, x1 = -xs + 2f * xs * (i + 1) / 5f;
                m.Of(i % 2 == 0 ? CampMats.Leather : CampMats.Hide).Lined(lining, 6, Mathf.CeilToInt(k.L / 0.15f),
                    (u, v) => Sheet(Mathf.Lerp(x0, x1, u), Mathf.Lerp(-zs, zs, v)),
                    (u, v, p) => new Vector2(p.x / 1.1f, p.z / 1.1f), _ => Vector3.up);
                // back sheet, same strip of the width
                float u0 = i / 5f, u1 = (i + 1) / 5f;
                // Back-sheet strip uses the same width fraction u0..u1, so its seams line up with
                // the roof's.
                m.Of(i % 2 == 0 ? CampMats.Leather : CampMats.Hide).Lined(lining, 12, 10,
                    (u, v) => BackPoint(k, Mathf.Lerp(u0, u1, u), v),
                    (u, v, p) => new Vector2(p.x / 1.1f, p.y / 1.1f), _ => Vector3.back);
            }
            // ropes along the seams between the strips
            MeshBuild rope = m.Of(CampMats.Rope);
            for (int seam = 0; seam <= 5; seam++)
            {
                float sx = -xs + 2f * xs * seam / 5f;
                float w = (seam == 0 || seam == 5) ? 0.026f : 0.013f; // outer edges twice as thick
                // Each seam rope is 16 straight pieces following the sheet's sag, 8 mm above it.
                for (int s = 0; s < 16; s++)
                    rope.Rod(Sheet(sx, -zs + k.L * s / 16f) + Vector3.up * 0.008f, Sheet(sx, -zs + k.L * (s + 1) / 16f) + Vector3.up * 0.008f, w, w, 7, 1f, 4f, false);
            }
            // End ropes run straight across at the roof height, where Sheet has no sag.
            foreach (float z in new[] { -zs, zs })
                rope.Rod(new Vector3(-xs, AwningY(k, z), z), new Vector3(xs, AwningY(k, z), z), 0.028f, 0.028f, 8, 1f, 4f, true);

            // scalloped trim along the ends and sides
            MeshBuild tri = m.Of(k.Trim);
            foreach (float end in new[] { -1f, 1f })
            {
                // Front trim sits 8 mm past the front edge and back trim 5 cm past the back edge.
                float y0 = AwningY(k, end * zs), z0 = end * (zs + (end > 0 ? 0.008f : 0.05f));
                tri.Grid(Mathf.CeilToInt(k.W / 0.035f), 3,
                    (u, v) =>
                    {
                        float x = Mathf.Lerp(-xs, xs, u);
                        return new Vector3(x, y0 + 0.01f - v * Scallop(x + xs), z0 + end * 0.012f * v);
                    },
                    (u, v, p) => new Vector2(p.x / 0.32f, 1f - (y0 + 0.01f - p.y) / 0.32f), true);
                // end doubles as the side sign here, so this strip runs along the left or right
                // edge.
                float sd = end;
                tri.Grid(Mathf.CeilToInt(k.L / 0.035f), 3,
                    (u, v) =>
                    {
                        float zz = Mathf.Lerp(-zs, zs, u);
                        return new Vector3(sd * (xs + 0.008f + 0.012f * v), AwningY(k, zz) + 0.01f - v * Scallop(zz + zs), zz);
                    },
                    (u, v, p) => new Vector2(p.z / 0.32f, 1f - (AwningY(k, p.z) + 0.01f - p.y) / 0.32f), true);
            }
            // hem along the bottom of the back sheet
            tri.Grid(Mathf.CeilToInt(k.W / 0.05f), 2,
                (u, v) => { float rise = AwningY(k, -zs) - BackPoint(k, u, 1f).y; return BackPoint(k, u, 1f - (1f - v) * 0.2f / rise) + Vector3.back * 0.01f; },
                (u, v, p) => new Vector2(p.x / 0.32f, 1f - v * 0.2f / 0.32f), true);

            // corner posts with knobs, braces and rope wraps
            MeshBuild pst = m.Of(CampMats.Pine);
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                {
                    // Each post rises from 10 cm below ground to 20 cm above its roof height
                    // (k.Back at the rear, k.Front at the front), with a knob on top.
                    float y = sz < 0 ? k.Back : k.Front;
                    Vector3 q = new Vector3(sx * ax, -0.10f, sz * az);
                    pst.Rod(q, new Vector3(sx * ax, y + 0.2f, sz * az), 0.065f, 0.052f, 10, 1f, 0.5f, true);
                    pst.Ellipsoid(new Vector3(sx * ax, y + 0.24f, sz * az), new Vector3(GableOverhang, 0.07f, GableOverhang), Quaternion.identity, 10, 6);
                    // Brace runs from 62 cm below the roof height up to 8 cm under it, ending 55
                    // cm inward in x.
                    pst.Rod(new Vector3(sx * ax, y - 0.62f, sz * az), new Vector3(sx * (ax - 0.55f), y - GableOverhang, sz * az), 0.032f, 0.032f, 8, 1f, 0.5f, true);
                    // Rope wrap covers the post from 12 cm to 2 cm below the roof height.
                    rope.Rod(new Vector3(sx * ax, y - 0.12f, sz * az), new Vector3(sx * ax, y - 0.02f, sz * az), 0.07f, 0.07f, 10, 1f, 4f, false);
                }
            // cross beams under the roof
            foreach (float zz in new[] { -az, 0f, az })
            {
                // Cross beams lie 8 cm below the roof line at the back posts, the middle and the
                // front posts. The middle one is a further 12 cm lower, and each reaches 15 cm
                // past the posts.
                float beamY = AwningY(k, zz) - GableOverhang - (zz == 0 ? 0.12f : 0f);
                pst.Rod(new Vector3(-ax - 0.15f, beamY, zz), new Vector3(ax + 0.15f, beamY, zz), 0.045f, 0.045f, 8, 1f, 0.5f, true);
            }
            // side beams
            foreach (float sz in new[] { -1f, 1f })
                pst.Rod(new Vector3(sz * ax, k.Back - 0.1f, -az), new Vector3(sz * ax, k.Front - 0.1f, az), 0.045f, 0.045f, 8, 1f, 0.5f, true);

            // As with tents, ropes join the mesh only for icons.
            if (icon) RopeMeshStatic(m, Ropes(k), k);
        }

        // ========== guy ropes: (attachment point, peg position) ==========
        public static List<(Vector3 from, Vector3 peg)> Ropes(TentKind k)
        {
            // Pairs are in model space, and every peg is at y = 0.
            var r = new List<(Vector3, Vector3)>();
            if (k.Awning)
            {
                float ax = k.W * 0.5f - 0.25f, az = k.L * 0.5f - 0.25f;
                // corner posts, then four along the bottom of the back sheet
                foreach (float sx in new[] { -1f, 1f }) { r.Add((new Vector3(sx * ax, k.Front + GableOverhang, az), new Vector3(sx * (ax + 0.8f), 0, az + 1.3f))); r.Add((new Vector3(sx * ax, k.Back + GableOverhang, -az), new Vector3(sx * (ax + 0.8f), 0, -az - 1.2f))); }
                // Four more start from the back sheet's lower edge at u = 0, 1/3, 2/3 and 1, each
                // pegged 0.5 m straight behind, for eight awning ropes in all.
                for (int i = 0; i <= 3; i++)
                {
                    Vector3 q = BackPoint(k, i / 3f, 1f);
                    r.Add((q, new Vector3(q.x, 0f, q.z - 0.5f)));
                }
                return r;
            }
            float a = A(k), b = B(k), H = k.Hr, h = k.Hw;
            // Without walls there are three ropes from the ridge ends, pegged about 1 m beyond
            // each gable; the front two spread 0.75 m sideways.
            if (h <= 0f)
            {
                // one rope from the back of the ridge, two from the front
                float rz = b + GableOverhang + 0.035f;
                r.Add((new Vector3(0, H + 0.1f, -rz), new Vector3(0, 0, -b - 1.05f)));
                foreach (float sd in new[] { -1f, 1f })
                    r.Add((new Vector3(0, H + 0.1f, rz), new Vector3(sd * 0.75f, 0, b + 0.95f)));
                return r;
            }
            float ov = Overhang(k);
            float eaveY = EaveY(k, H, h);
            // Eave ropes per side: three for index 1 (10 cm in from each end and the middle), four
            // otherwise (10 cm in from each end and at ±b/3). With the three ridge ropes, a wall
            // tent has 9 or 11 ropes.
            float[] ropeZs = k.Index == 1 ? new[] { -b + 0.1f, 0f, b - 0.1f } : new[] { -b + 0.1f, -b / 3f, b / 3f, b - 0.1f };
            // ropes from the eaves straight out to the sides
            foreach (float sd in new[] { -1f, 1f })
            {
                foreach (float z in ropeZs)
                    r.Add((new Vector3(sd * (a + ov), eaveY - 0.02f, z), new Vector3(sd * (a + ov + 1.05f), 0, z)));
            }
            r.Add((new Vector3(0, H + 0.02f, -b - GableOverhang - 0.04f), new Vector3(0, 0, -b - 1.4f)));
            // two from the front of the ridge, spread to either side of the door
            foreach (float sd in new[] { -1f, 1f })
                r.Add((new Vector3(0, H + 0.02f, b + GableOverhang + 0.04f), new Vector3(sd * 1.25f, 0, b + 1.25f)));
            return r;
        }

        /// <summary>
        /// Each pair goes through RopeAndPeg into the shared rope and pine builders.
        /// </summary>
        private static void RopeMeshStatic(MeshSet m, List<(Vector3 from, Vector3 peg)> ropes, TentKind k)
        {
            foreach (var rope in ropes)
            {
                RopeAndPeg(m.Of(CampMats.Rope), m.Of(CampMats.Pine), rope.from, rope.peg);
            }
        }

        // static guy rope with a slight sag, and its peg
        internal static void RopeAndPeg(MeshBuild rope, MeshBuild wood, Vector3 from, Vector3 peg)
        {
            // Horizontal direction from anchor to peg; it serves only to set the lean axis.
            Vector3 dir = new Vector3(peg.x - from.x, 0, peg.z - from.z).normalized;
            // Rope ends 7 cm above the peg point. Its midpoint drops by 1.5% of the rope length (3
            // cm for a 2 m rope), and each half is a straight rod.
            Vector3 knot = peg + Vector3.up * 0.07f,
                     mid = Vector3.Lerp(from, knot, 0.5f) + Vector3.down * 0.015f * Vector3.Distance(from, knot);
            rope.Rod(from, mid, 0.012f, 0.012f, 5, 1f, 8f, false);
            rope.Rod(mid, knot, 0.012f, 0.012f, 5, 1f, 8f, false);
            // peg leaning away from the tent
            Quaternion lean = Quaternion.AngleAxis(-18f, Vector3.Cross(Vector3.up, dir));
            // Box centre is 5 cm under the peg point before the lean, with a height of 26 cm.
            wood.Box(peg + lean * new Vector3(0, -0.05f, 0), new Vector3(0.045f, 0.26f, 0.035f), lean, 2f);
        }

        // colliders, one named child per part
        public static void Colliders(Transform root, TentKind k)
        {
            // Every collider hangs under one fg_col child at the root origin; awnings take their
            // own path and return.
            Transform col = CampUtil.Child(root, "fg_col", Vector3.zero, Quaternion.identity);
            if (k.Awning) { AwningColliders(col, k); return; }
            float a = A(k), b = B(k), H = k.Hr, h = k.Hw;
            float ov = Overhang(k);
            float gz = GableOverhang;
            float slope = (H - h) / a;
            float fullLen = k.L + 2f * gz;
            float eaveX = a + ov;
            // Roof boxes span the full length, including both gable overhangs, and reach from the
            // ridge to the eave edge a + ov, where the roof height is rearHeight.
            float eaveY = H - slope * eaveX;
            foreach (float sd in new[] { -1f, +1f })
            {
                Vector3 ridge = new Vector3(0f, H, 0f), eave = new Vector3(sd * eaveX, eaveY, 0f);
                Vector3 axis = eave - ridge;
                Vector3 axisDir = axis.normalized;
                Quaternion plane = Quaternion.FromToRotation(Vector3.right, axisDir);
                // Box is turned so its x axis lies along the slope and shifted 4 cm into the tent,
                // so its 8 cm thickness sits under the roof line. Multiplying by sd keeps the
                // shift inward on the left slope, where the rotation turns local up downward.
                Box(col, "roof", (ridge + eave) * 0.5f + plane * new Vector3(0, -0.04f, 0) * sd,
                    new Vector3(axis.magnitude, 0.08f, fullLen), plane);
                // Wall box is GableOverhang (8 cm) thick, full wall height, and the tent length
                // without overhangs.
                if (h > 0) Box(col, "wall", new Vector3(sd * a, h * 0.5f, 0f),
                    new Vector3(GableOverhang, h, k.L), Quaternion.identity);
            }
            Prism(col, "gable_back", GableOutline(k, 0f, H, -1f, 0f), -b);
            // front gable beside the door
            float dt = k.DoorHalf;
            // Side pieces beside the door exist only when the door is narrower than the tent.
            if (dt < a)
            {
                float dtop = H - dt * (H - h) / a;
                float top = Mathf.Min(k.DoorTop, dtop);
                foreach (float sd in new[] { -1f, 1f })
                {
                    var piece = new List<Vector2> { new Vector2(sd * a, 0f), new Vector2(sd * dt, 0f), new Vector2(sd * dt, top) };
                    // Each piece runs along the ground from the side wall to the door edge, then
                    // up it. If the door top is above the wall height, it goes across to the gable
                    // edge and down to the wall top. For a = 1.5, h = 1.2, H = 2.4, dt = 0.5 and
                    // DoorTop 1.9 the points are (1.5,0), (0.5,0), (0.5,1.9), (0.625,1.9),
                    // (1.5,1.2).
                    if (top > h) { piece.Add(new Vector2(sd * GableHalf(a, h, H, top), top)); piece.Add(new Vector2(sd * a, h)); }
                    else piece.Add(new Vector2(sd * a, top));
                    Prism(col, "gable_front", piece, b);
                }
            }
            // front gable above the door
            if (k.DoorTop < H)
                Prism(col, "gable_top", GableOutline(k, k.DoorTop, H, -1f, 0f), b);
            // corner posts
            if (h > 0) foreach (float z in new[] { -b - 0.04f, b + 0.04f })
                    foreach (float sx in new[] { -1f, 1f })
                        Box(col, "post", new Vector3(sx * (a + 0.04f), h * 0.5f, z), new Vector3(0.10f, h, 0.10f), Quaternion.identity);
            // beds
            int bi = 0;
            foreach (var s in Spots(k))
            {
                // Bed box is 16 cm high with its centre at 8 cm, so it rests on the floor. It is
                // turned by the bed yaw, named bed0, bed1 and so on in Spots order, and tagged
                // leaky.
                Box(col, "bed" + (bi++), s.Bed + new Vector3(0, GableOverhang, 0), new Vector3(0.82f, 0.16f, 1.98f),
                    Quaternion.Euler(0f, s.Yaw, 0f)).gameObject.tag = "leaky";
            }
        }

        // outline of a gable face between two heights (x across, y up)
        private static List<Vector2> GableOutline(TentKind k, float y0, float y1, float unusedA, float unusedB)
        {
            // Below the wall height the outline is a pentagon: full width from y0 up to h, then up
            // to the peak at (0, y1). From h up it is a triangle whose base is the gable width at
            // y0.
            float a = A(k), h = k.Hw, H = k.Hr;
            var outline = new List<Vector2>();
            if (y0 < h) { outline.Add(new Vector2(-a, y0)); outline.Add(new Vector2(a, y0)); outline.Add(new Vector2(a, h)); outline.Add(new Vector2(0f, y1)); outline.Add(new Vector2(-a, h)); }
            else { float hw = GableHalf(a, h, H, y0); outline.Add(new Vector2(-hw, y0)); outline.Add(new Vector2(hw, y0)); outline.Add(new Vector2(0f, y1)); }
            return outline;
        }

        // the awning: roof sheet, back sheet and the four poles
        private static void AwningColliders(Transform col, TentKind k)
        {
            float ax = k.W * 0.5f - 0.25f, az = k.L * 0.5f - 0.25f, zs = k.L * 0.5f;
            float slope = (k.Front - k.Back) / (2f * az);
            // Extends the roof line from the posts out to the sheet ends at ±zs. With L = 4, Back
            // 1.8 and Front 2.2 this gives p1.y ≈ 1.771 and p2.y ≈ 2.229.
            Vector3 p1 = new Vector3(0f, k.Back - (zs - az) * slope, -zs), p2 = new Vector3(0f, k.Front + (zs - az) * slope, zs);
            Vector3 dir = (p2 - p1).normalized;
            Quaternion plane = Quaternion.FromToRotation(Vector3.forward, dir);
            // Cloth box has its z axis along the roof and is lifted 3 cm, so its 6 cm thickness
            // sits above the roof line.
            Box(col, "cloth", (p1 + p2) * 0.5f + plane * new Vector3(0, 0.03f, 0),
                new Vector3(k.W, 0.06f, (p2 - p1).magnitude), plane);
            float y1 = p1.y;
            // Back box spans from 0.75 m up to the roof height at the back end, 8 cm behind the
            // sheet end, tilted 4 degrees about x.
            Box(col, "back", new Vector3(0, (y1 + 0.75f) * 0.5f, -zs - GableOverhang), new Vector3(k.W, y1 - 0.75f, GableOverhang), Quaternion.Euler(-4f, 0, 0));
            foreach (float sx in new[] { -1f, 1f }) foreach (float sz in new[] { -1f, 1f })
                {
                    float hh = sz < 0 ? k.Back : k.Front;
                    // Poles are 11 cm square and run from the ground to their roof height.
                    Box(col, "pole", new Vector3(sx * ax, hh * 0.5f, sz * az), new Vector3(0.11f, hh, 0.11f), Quaternion.identity);
                }
        }

        /// <summary>
        /// Creates a named child at center with rotation rot and gives it a BoxCollider of that
        /// full size. The child is returned so callers can tag it.
        /// </summary>
        private static Transform Box(Transform parent, string name, Vector3 center, Vector3 size, Quaternion rot)
        {
            Transform t = CampUtil.Child(parent, name, center, rot);
            BoxCollider bc = t.gameObject.AddComponent<BoxCollider>();
            bc.size = size;
            return t;
        }

        // thin convex prism: the 2-D outline extruded 8 cm along z
        private static void Prism(Transform parent, string name, List<Vector2> outline, float z)
        {
            // Fewer than three points cannot form a face, so nothing is added.
            if (outline.Count < 3) return;
            List<Vector3> v = new List<Vector3>();
            // The first n vertices form the back cap at z - 4 cm, and the next n form the front
            // cap at z + 4 cm.
            foreach (Vector2 p in outline) v.Add(new Vector3(p.x, p.y, z - 0.04f));
            foreach (Vector2 p in outline) v.Add(new Vector3(p.x, p.y, z + 0.04f));
            List<int> t = new List<int>();
            int n = outline.Count;
            // Both caps are triangle fans, from vertex 0 and from vertex n, with the front fan
            // wound the other way.
            for (int i = 1; i + 1 < n; i++) { t.Add(0); t.Add(i); t.Add(i + 1); t.Add(n); t.Add(n + i + 1); t.Add(n + i); }
            // Each outline edge i→j becomes a side quad of two triangles.
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                t.Add(i); t.Add(n + i); t.Add(n + j);
                t.Add(i); t.Add(n + j); t.Add(j);
            }
            Mesh mesh = new Mesh { name = "fg_prism_" + name };
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateBounds();
            MeshCollider mc = CampUtil.Child(parent, name, Vector3.zero, Quaternion.identity).gameObject.AddComponent<MeshCollider>();
            // The collider is convex, so a concave outline acts as its hull.
            mc.convex = true;
            mc.sharedMesh = mesh;
        }

        // Points: fg_lie / fg_stand per bed, plus door and middle
        public static void Points(Transform root, TentKind k)
        {
            // Lie and stand markers are made per Spot, both turned by the bed yaw, so fg_lie_i,
            // fg_stand_i and collider bedi share index i.
            Spot[] spots = Spots(k);
            for (int i = 0; i < spots.Length; i++)
            {
                CampUtil.Child(root, "fg_lie_" + i, spots[i].Lie, Quaternion.Euler(0f, spots[i].Yaw, 0f));
                CampUtil.Child(root, "fg_stand_" + i, spots[i].Stand, Quaternion.Euler(0f, spots[i].Yaw, 0f));
            }
            // Door marker sits 0.6 m beyond the front end at 0.5 m height; the middle marker is at
            // the centre, at the same height.
            CampUtil.Child(root, "fg_door", new Vector3(0f, 0.5f, k.L * 0.5f + 0.6f), Quaternion.identity);
            CampUtil.Child(root, "fg_middle", new Vector3(0f, 0.5f, 0f), Quaternion.identity);
        }

        // half extents of the ground area the tent covers
        public static Vector2 Footprint(TentKind k) => k.Awning ? new Vector2(k.W * 0.5f - 0.25f, k.L * 0.5f - 0.25f) : new Vector2(A(k), B(k));
    }
}
