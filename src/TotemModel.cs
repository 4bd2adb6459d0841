/*
 * Turns a form number and a tier into a list of parts, then rebuilds a prefab's model from that
 * list. Parts picks the list; Build strips the prefab's old meshes, stray children and solid
 * colliders, then looks up a source prefab for each part by name. Place copies the chosen mesh
 * renderers of that source under every distinct state root, scaled and standing on a computed base
 * height. Each part's top, and the first part's top and half depth, feed the placement of later
 * parts, so the order of parts in a list matters. NoBlankTriangles keeps a static cache of cleaned
 * meshes that all builds share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;

namespace FeelGood
{
    /// <summary>
    /// Builds the models of the calm posts (totem, obelisk, chest) per tier from parts of existing game prefabs.
    /// </summary>
    internal static class TotemModel
    {
        /// <summary>
        /// How At.y is read when a part has neither Face nor Rim set.
        /// </summary>
        internal enum Rise
        {
            Foot,    // Y=0
            OnPrev,  // on the previous part's top
            OnBase   // on the first part's top
        }
        /// <summary>
        /// Build reads this value only for the broken state; the new and worn states always act as
        /// Keep.
        /// </summary>
        internal enum Fall
        {
            Keep,  // goes with the goods in every state
            Drop,  // not shown once they break
            Lie    // at LieAt/LieEuler once they break
        }
        /// <summary>
        /// The order must stay New, Worn, Broken, because Build casts its state index 0 to 2 into
        /// this enum and indexes its roots array the same way.
        /// </summary>
        internal enum Look
        {
            New,
            Worn,
            Broken
        }
        /// <summary>
        /// One piece of a model. Build and Place interpret its fields in a fixed order of
        /// precedence: Face, then Rim, then On for the position, and Length, then Height, then
        /// Scale for the size.
        /// </summary>
        internal sealed class Part
        {
            public string Name;
            /// <summary>
            /// One or more prefab names separated by '|'. Build uses the first one that exists and
            /// has something to draw in its new look.
            /// </summary>
            public string Src;
            /// <summary>
            /// When true, the source's state roots are ignored and everything under the source is
            /// copied.
            /// </summary>
            public bool Item;
            public Vector3 At, Euler;
            /// <summary>
            /// Uniform scale; it is replaced entirely when Length or Height is set.
            /// </summary>
            public float Scale = 1f;
            public float Length, Width;
            public float Height;     // >0: scaled so the rotated model is this tall (unless Length is set)
            public Rise On;
            /// <summary>
            /// When true, At.y is a fraction of the first part's top and At.z is added to the first
            /// part's half depth. For the tier 0 boar, At (0, 0.3, 0.05) on a shaft 2 units tall
            /// with half depth 0.2 gives y 0.6 and z 0.25.
            /// </summary>
            public bool Face;
            public float Rim;        // >0: placed at this fraction of the first part's height and RimFront of its half depth ahead, plus At
            public float RimFront = 0.3f;
            public Fall Broken;
            /// <summary>
            /// Only the x and z of LieAt are used; a lying part always stands at y 0.
            /// </summary>
            public Vector3 LieAt, LieEuler;
        }
        private static readonly Vector3 V0 = Vector3.zero;
        /// <summary>
        /// Rotation shared by most item parts.
        /// </summary>
        private static readonly Vector3 Upright = new Vector3(-90f, 180f, 0f);

        /// <summary>
        /// Fixed part lists for totem tiers 1 to 3; every part stands on the foot and uses absolute
        /// At heights. TotemParts returns these arrays themselves, so any change to a returned
        /// array persists for later builds.
        /// </summary>
        internal static readonly Part[][] Levels = new[]
        {
            new[] {
                new Part { Name = "shaft", Src = "wood_pole_log", At = new Vector3(0f, 0f, 0f), Scale = 0.7f },
                new Part { Name = "boar", Src = "TrophyBoar", Item = true, At = new Vector3(0f, 0.45f, 0.3f), Euler = Upright, Scale = 1.3f, Broken = Fall.Drop },
                new Part { Name = "crest", Src = "TrophyDeer", Item = true, At = new Vector3(0f, 1.26f, 0.17f), Euler = Upright, Scale = 0.85f, Broken = Fall.Drop }
            },
            new[] {
                new Part { Name = "base", Src = "stone_wall_1x1", At = new Vector3(0f, 0f, 0f), Euler = new Vector3(0f, 0f, 0f), Scale = 0.7f },
                new Part { Name = "stone", Src = "stone_wall_1x1", At = new Vector3(0f, 0.76f, 0f), Euler = new Vector3(0f, 20f, 0f), Scale = 0.65f },
                new Part { Name = "mask", Src = "TrophyGreydwarf", Item = true, At = new Vector3(0f, 0.95f, 0.45f), Euler = Upright, Scale = 1.1f, Broken = Fall.Drop },
                new Part { Name = "skull", Src = "TrophySkeleton", Item = true, At = new Vector3(0f, 1.45f, 0f), Euler = Upright, Scale = 1.7f, Broken = Fall.Drop }
            },
            new[] {
                new Part { Name = "shaft", Src = "woodiron_pole", At = new Vector3(0f, 0f, 0f), Scale = 0.8f },
                new Part { Name = "hornL", Src = "stave_deco_pole_2m", At = new Vector3(-0.36f, 1.22f, 0f), Euler = new Vector3(0f, 0f, 38f), Scale = 0.55f, Broken = Fall.Drop },
                new Part { Name = "hornR", Src = "stave_deco_pole_2m", At = new Vector3(0.36f, 1.22f, 0f), Euler = new Vector3(0f, 0f, -38f), Scale = 0.55f, Broken = Fall.Lie, LieAt = new Vector3(0.5f, 0f, 0.1f), LieEuler = new Vector3(0f, 15f, 90f) },
                new Part { Name = "core", Src = "SurtlingCore", Item = true, At = new Vector3(0f, 1.3f, 0f), Scale = 1.3f, Broken = Fall.Drop }
            }
        };

        /// <summary>
        /// The tables below are indexed by tier 0 to 6 and each holds exactly seven entries. This
        /// one gives the target height of the obelisk slab.
        /// </summary>
        private static readonly float[] SlabHeight = { 1.05f, 1.3f, 1.5f, 1.65f, 1.75f, 1.85f, 1.9f };
        /// <summary>
        /// Zero means the tier has no plinth, so the slab stands on the ground.
        /// </summary>
        private static readonly float[] PlinthScale = { 0f, 0.7f, 0.7f, 0.7f, 0.7f, 0.7f, 0.75f };
        private static readonly string[] ObeliskSlab = { "Runestone_Meadows|stone_pillar", "Runestone_Boars|Runestone_Meadows|stone_pillar", "Runestone_Meadows|stone_pillar", "Runestone_Mountains|Runestone_Boars|Runestone_Meadows|stone_pillar", "Runestone_Swamps|Runestone_Mountains|Runestone_Meadows|stone_pillar", "Runestone_Plains|Runestone_Mountains|Runestone_Meadows|stone_pillar", "Runestone_Mountains|Runestone_Plains|Runestone_Meadows|stone_pillar" };
        /// <summary>
        /// Null means the tier has no gem on top of the slab.
        /// </summary>
        private static readonly string[] ObeliskGem = { null, null, null, "SurtlingCore", "Obsidian|Ruby|Silver", "Crystal", "BlackCore|Eitr" };

        private static readonly string[] ChestSrc = { "piece_chest_wood", "piece_chest_wood", "piece_chest", "piece_chest", "piece_chest_private|piece_chest", "piece_chest_blackmetal|piece_chest", "piece_chest_blackmetal|piece_chest" };
        /// <summary>
        /// Zero means no target height, so the chest is sized by ChestScale instead; tiers 2 and 3
        /// use 0.7 and 0.72.
        /// </summary>
        private static readonly float[] ChestHeight = { 0.56f, 0.6f, 0f, 0f, 0.8f, 0.85f, 0.9f };
        private static readonly float[] ChestScale = { 1f, 1f, 0.7f, 0.72f, 1f, 1f, 1f };
        /// <summary>
        /// Zero lets the crest keep its plain scale of 0.8; tiers 5 and 6 size it to 0.7 and 1.0
        /// tall.
        /// </summary>
        private static readonly float[] CrestHeight = { 0f, 0f, 0f, 0f, 0f, 0.7f, 1f };
        private static readonly string[] ChestCrest = { null, "TrophyBoar", "TrophyGreydwarf", "TrophySkeleton", "TrophyWolf", "TrophyLox", "TrophySeeker|TrophyGjall|TrophySkeleton" };
        /// <summary>
        /// Fraction of the chest's height at which crests from tier 2 upward sit on its front rim.
        /// </summary>
        private const float ChestRim = 0.68f;

        /// <summary>
        /// Short builder for Part. Rim, RimFront, Length, Width, LieAt and LieEuler keep their
        /// defaults and are set afterwards where they are needed.
        /// </summary>
        private static Part P(string name, string src, Vector3 at, Vector3 euler = default(Vector3), float scale = 1f, float height = 0f, Rise on = Rise.Foot, bool face = false, Fall broken = Fall.Keep, bool item = false) =>
            new Part { Name = name, Src = src, Item = item, At = at, Euler = euler, Scale = scale, Height = height, On = on, Face = face, Broken = broken };

        /// <summary>
        /// Form 0 is the totem, 1 the obelisk, and any other value the chest. The tier is clamped
        /// first, so tier 9 builds tier 6 and tier -1 builds tier 0.
        /// </summary>
        internal static Part[] Parts(int form, int tier)
        {
            tier = Mathf.Clamp(tier, 0, 6);
            if (form == CalmTiers.Totem)
                return TotemParts(tier);
            return form == CalmTiers.Obelisk ? ObeliskParts(tier) : ChestParts(tier);
        }

        /// <summary>
        /// Tiers 0 and 4 to 6 build new arrays on every call; tiers 1 to 3 come from Levels. The
        /// default case covers only tier 6, because Parts has already clamped the value.
        /// </summary>
        private static Part[] TotemParts(int t)
        {
            switch (t)
            {
                case 1:
                case 2:
                case 3:
                    return Levels[t - 1];
                case 0:
                    return new[]
                    {
                        P("shaft", "wood_pole_log", V0, default(Vector3), 0.7f),
                        P("boar", "TrophyBoar", new Vector3(0f, 0.3f, 0.05f), Upright, 1.05f, 0f, Rise.Foot, true, Fall.Drop, true)
                    };
                // Three stacked stones, each sunk 0.05 into the top of the one below; the crest
                // sits on the top stone, sunk 0.14.
                case 4:
                    return new[]
                    {
                        P("base", "stone_wall_1x1", V0, default(Vector3), 0.78f),
                        P("mid", "stone_wall_1x1", new Vector3(0f, -0.05f, 0f), new Vector3(0f, 15f, 0f), 0.73f, 0f, Rise.OnPrev),
                        P("top", "stone_wall_1x1", new Vector3(0f, -0.05f, 0f), new Vector3(0f, -10f, 0f), 0.67f, 0f, Rise.OnPrev),
                        P("crest", "TrophyHatchling", new Vector3(0f, -0.14f, 0f), Upright, 0.9f, 0f, Rise.OnPrev, false, Fall.Drop, true),
                        P("wolf", "TrophyWolf", new Vector3(0f, 1.35f, 0.1f), Upright, 1.0f, 0f, Rise.Foot, true, Fall.Drop, true)
                    };
                // The shaft is sized to 1.9 tall and the lox to 0.6 tall, so their Scale of 1.0 is
                // ignored. The horns hang 0.3 below the shaft's top.
                case 5:
                    return new[]
                    {
                        P("shaft", "woodiron_pole", V0, default(Vector3), 1.0f, 1.9f),
                        P("lox", "TrophyLox", new Vector3(0f, 0.4f, 0.05f), Upright, 1.0f, 0.6f, Rise.Foot, true, Fall.Drop, true),
                        P("hornL", "stave_deco_pole_2m", new Vector3(-0.4f, -0.3f, 0f), new Vector3(0f, 0f, 38f), 0.6f, 0f, Rise.OnBase, false, Fall.Drop),
                        P("hornR", "stave_deco_pole_2m", new Vector3(0.4f, -0.3f, 0f), new Vector3(0f, 0f, -38f), 0.6f, 0f, Rise.OnBase, false, Fall.Drop)
                    };
                default:
                    return new[]
                    {
                        P("shaft", "blackmarble_column_1|stone_pillar", V0, default(Vector3), 1.0f, 2.3f),
                        P("face", "TrophyDvergr|TrophyGoblinBrute|TrophyGreydwarfBrute|TrophyGreydwarf", new Vector3(0f, 0.4f, 0.05f), Upright, 1.0f, 0f, Rise.Foot, true, Fall.Drop, true),
                        P("crest", "TrophySeeker|TrophyGjall|TrophyTick|TrophySkeleton", new Vector3(0f, -0.06f, 0f), Upright, 1.0f, 0.75f, Rise.OnBase, false, Fall.Drop, true)
                    };
            }
        }

        /// <summary>
        /// The optional plinth comes first, so the slab stands on it; the gem then sits on the
        /// slab, because OnPrev always means the part just before it.
        /// </summary>
        private static Part[] ObeliskParts(int t)
        {
            var parts = new List<Part>();
            if (PlinthScale[t] > 0f)
                parts.Add(P("plinth", "stone_wall_1x1", V0, default(Vector3), PlinthScale[t]));
            // With a plinth present, the slab sinks 0.04 into the plinth's top; without one, it
            // stands on the foot.
            parts.Add(P("slab", ObeliskSlab[t], new Vector3(0f, parts.Count > 0 ? -0.04f : 0f, 0f), default(Vector3), 1f, SlabHeight[t], parts.Count > 0 ? Rise.OnPrev : Rise.Foot));
            if (ObeliskGem[t] != null)
                parts.Add(P("gem", ObeliskGem[t], new Vector3(0f, -0.06f, 0f), default(Vector3), 1.3f, 0f, Rise.OnPrev, false, Fall.Drop, true));
            // Flanks lie on their sides and spread out and grow with the tier. At tier 4 they use
            // scale 0.7 and x ±0.85; at tier 6 they use scale 0.75 and x ±0.95.
            if (t >= 4)
            {
                float s = 0.7f + (t - 4) * 0.025f;
                parts.Add(P("flankL", "stone_wall_1x1", new Vector3(-0.85f - 0.05f * (t - 4), 0f, 0.1f), new Vector3(0f, 12f, 90f), s, 0f, Rise.Foot, false, Fall.Drop));
                parts.Add(P("flankR", "stone_wall_1x1", new Vector3(0.85f + 0.05f * (t - 4), 0f, 0.1f), new Vector3(0f, -12f, 90f), s, 0f, Rise.Foot, false, Fall.Drop));
            }
            return parts.ToArray();
        }

        /// <summary>
        /// The chest is always part 0, so its top and half depth become the base values that the
        /// crest uses.
        /// </summary>
        private static Part[] ChestParts(int t)
        {
            var parts = new List<Part>();
            parts.Add(P("chest", ChestSrc[t], V0, default(Vector3), ChestScale[t], ChestHeight[t]));
            if (ChestCrest[t] != null)
            {
                // Tier 1 stacks the crest on the chest lid, sunk 0.03. From tier 2 on, Rim takes
                // precedence over OnPrev: the crest sits at 0.68 of the chest's top height and 0.3
                // of its half depth ahead. For a chest top at 0.8, that puts the crest at y 0.524.
                Part c = P("crest", ChestCrest[t], new Vector3(0f, -0.03f, 0f), Upright, 0.8f, CrestHeight[t], Rise.OnPrev, false, Fall.Drop, true);
                if (t >= 2)
                {
                    c.Rim = ChestRim;
                    c.At = new Vector3(0f, -0.02f, 0f);
                }
                parts.Add(c);
            }
            return parts.ToArray();
        }

        /// <summary>
        /// Rebuilds the prefab from the given parts: its LODGroups, non-trigger colliders, other children and old meshes go,
        /// each part is placed under each state root, and the new look of each part gets a box collider.
        /// </summary>
        internal static void Build(GameObject prefab, Part[] parts, Func<string, GameObject> find)
        {
            // The prefab must carry this component, because its state roots decide where parts go.
            WearNTear nt = prefab.GetComponent<WearNTear>();
            foreach (LODGroup g in prefab.GetComponents<LODGroup>())
                UnityEngine.Object.DestroyImmediate(g);
            // Collects every non-trigger collider in the whole tree, inactive ones included, into
            // an array before destroying them, so that nothing is destroyed while the query is
            // still being enumerated.
            foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToArray())
                UnityEngine.Object.DestroyImmediate(c);

            GameObject newRoot = nt.m_new != null ? nt.m_new : null;
            // Worn falls back to new, and broken falls back to worn and then new, the same
            // fallback StateRoot uses. Several entries can therefore be the same object.
            GameObject[] roots = { newRoot, nt.m_worn != null ? nt.m_worn : newRoot, nt.m_broken != null ? nt.m_broken : (nt.m_worn != null ? nt.m_worn : newRoot) };
            // Walks backwards because each destroy shifts the index of the remaining children.
            // State roots and snap points are kept.
            for (int i = prefab.transform.childCount - 1; i >= 0; i--)
            {
                Transform ch = prefab.transform.GetChild(i);
                if (!roots.Contains(ch.gameObject) && !ch.CompareTag("snappoint"))
                    UnityEngine.Object.DestroyImmediate(ch.gameObject);
            }
            // Distinct ensures a shared root is cleared only once.
            foreach (GameObject r in roots.Where(x => x != null).Distinct())
            {
                for (int i = r.transform.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.DestroyImmediate(r.transform.GetChild(i).gameObject);
                // Resetting each root to identity makes a part's local transform equal to its
                // transform relative to the prefab, which lets the colliders under FG_Col copy it
                // directly.
                r.transform.localPosition = Vector3.zero;
                r.transform.localRotation = Quaternion.identity;
                r.transform.localScale = Vector3.one;
                foreach (Renderer rend in r.GetComponents<Renderer>())
                    UnityEngine.Object.DestroyImmediate(rend);
                foreach (MeshFilter mf in r.GetComponents<MeshFilter>())
                    UnityEngine.Object.DestroyImmediate(mf);
            }
            foreach (Renderer rend in prefab.GetComponents<Renderer>())
                UnityEngine.Object.DestroyImmediate(rend);
            foreach (MeshFilter mf in prefab.GetComponents<MeshFilter>())
                UnityEngine.Object.DestroyImmediate(mf);
            nt.m_fragmentRoots = null;

            // Colliders live under their own child of the prefab, outside the state roots, at the
            // prefab's origin.
            GameObject colRoot = new GameObject("FG_Col") { layer = prefab.layer };
            colRoot.transform.SetParent(prefab.transform, false);
            // These values carry forward from part to part. topY is the top of the last part
            // placed in the new look; baseY and baseZ are the top and half depth of part 0.
            float topY = 0f, baseY = 0f, baseZ = 0f;
            for (int i = 0; i < parts.Length; i++)
            {
                Part part = parts[i];
                GameObject src = null;
                // Candidates are tried left to right. One counts only if it exists and has at
                // least one drawable renderer in its new look.
                foreach (string cand in part.Src.Split('|'))
                {
                    GameObject go = find(cand);
                    if (go != null && Wanted(go, StateRoot(go, part.Item, Look.New), part.Item).Count > 0)
                    {
                        src = go;
                        break;
                    }
                }
                // A part whose source cannot be found is skipped, and later parts then stack on
                // whatever was placed before it.
                if (src == null)
                {
                    FeelGoodPlugin.Log.LogWarning("Calm post " + prefab.name + ": missing part prefab " + part.Src);
                    continue;
                }
                bool colliderDone = false;
                // states may share one root, so a part reaches each state's root only once
                var done = new List<GameObject>();
                // Index 0 is the new look, so topY and the base values are updated before the worn
                // and broken copies of the same part are placed.
                for (int s = 0; s < 3; s++)
                {
                    GameObject parent = roots[s];
                    if (parent == null || done.Contains(parent))
                        continue;
                    done.Add(parent);
                    Look look = (Look)s;
                    // Only the broken look applies the part's Fall setting; Drop leaves the part
                    // out of that root entirely.
                    Fall fall = look == Look.Broken ? part.Broken : Fall.Keep;
                    if (fall == Fall.Drop)
                        continue;
                    Vector3 at = part.At;
                    Vector3 euler = part.Euler;
                    // Exactly one rule picks the base position. A part with none of them set
                    // stands at At as given, measured from the foot.
                    if (part.Face)
                        at = new Vector3(at.x, baseY * at.y, baseZ + at.z);
                    else if (part.Rim > 0f)
                        at = new Vector3(at.x, baseY * part.Rim + at.y, baseZ * part.RimFront + at.z);
                    else if (part.On == Rise.OnPrev)
                        at.y += topY;
                    else if (part.On == Rise.OnBase)
                        at.y += baseY;
                    // A lying part ignores every stacking rule above and is placed on the ground
                    // with its own rotation.
                    if (fall == Fall.Lie)
                    {
                        at = new Vector3(part.LieAt.x, 0f, part.LieAt.z);
                        euler = part.LieEuler;
                    }
                    Transform placed = Place(parent.transform, part, src, look, at, euler, out Bounds lb, out float top, out float halfZ);
                    // Only the first successful new-look placement sets the carried values and
                    // gets a collider. A part that draws nothing in its new look therefore leaves
                    // topY unchanged and gets no collider.
                    if (placed == null || colliderDone || look != Look.New)
                        continue;
                    topY = top;
                    if (i == 0)
                    {
                        baseY = top;
                        baseZ = halfZ;
                    }
                    // The collider copies the placed part's transform and uses the unscaled source
                    // bounds, so once scaled the box matches the part's model.
                    Transform col = new GameObject("c_" + part.Name) { layer = prefab.layer }.transform;
                    col.SetParent(colRoot.transform, false);
                    col.localPosition = placed.localPosition;
                    col.localRotation = placed.localRotation;
                    col.localScale = placed.localScale;
                    BoxCollider bc = col.gameObject.AddComponent<BoxCollider>();
                    bc.center = lb.center;
                    bc.size = lb.size;
                    colliderDone = true;
                }
            }
        }

        /// <summary>
        /// Places the new look at the part's own At and Euler, without the stacking rules that
        /// Build applies, and discards the bounds outputs. It returns null when there is nothing to
        /// draw.
        /// </summary>
        internal static Transform PlacePart(Transform parent, Part part, GameObject src)
        {
            return Place(parent, part, src, Look.New, part.At, part.Euler, out _, out _, out _);
        }

        /// <summary>
        /// Builds one part under a state root: copies of the source's renderers for that look, scaled by Scale, by Length/Width
        /// or by Height, with the model's base at `at`. Returns null when there is nothing to draw.
        /// </summary>
        private static Transform Place(Transform state, Part part, GameObject src, Look look, Vector3 at, Vector3 euler,
            out Bounds local, out float top, out float halfZ)
        {
            local = default(Bounds);
            top = 0f;
            halfZ = 0f;
            // The look is resolved against the source's own state roots, so a worn look copies the
            // source's worn meshes.
            Transform stateSrc = StateRoot(src, part.Item, look);
            List<MeshRenderer> rs = Wanted(src, stateSrc, part.Item);
            if (rs.Count == 0)
            {
                FeelGoodPlugin.Log.LogWarning("Totem part " + part.Name + " (" + part.Src + "): nothing to draw");
                return null;
            }
            bool first = false;
            // Each row keeps the cleaned mesh, the materials, the renderer's transform relative to
            // the source root, and the renderer itself, whose hierarchy Node later copies.
            var meshes = new List<(Mesh mesh, Material[] mats, Matrix4x4 m, string name, MeshRenderer src)>();
            foreach (MeshRenderer r in rs)
            {
                Mesh mesh = NoBlankTriangles(r.GetComponent<MeshFilter>().sharedMesh);
                Matrix4x4 m = src.transform.worldToLocalMatrix * r.transform.localToWorldMatrix;
                meshes.Add((mesh, r.sharedMaterials, m, r.name, r));
                // The combined bounds are built from the eight corners of each mesh's bounds,
                // carried into the source root's space, so rotated or offset child renderers are
                // covered as well.
                foreach (Vector3 wc in Corners(mesh.bounds))
                {
                    Vector3 pp = m.MultiplyPoint3x4(wc);
                    if (!first) { local = new Bounds(pp, Vector3.zero); first = true; }
                    else local.Encapsulate(pp);
                }
            }
            // Logs the first renderer's chain of local transforms, only for the new look.
            if (look == Look.New)
            {
                MeshRenderer r0 = rs[0];
                string path = "";
                for (Transform t = r0.transform; t != null; t = t.parent)
                    path = t.name + "[p" + t.localPosition.ToString("0.00") + " r" + t.localEulerAngles.ToString("0") + " s" + t.localScale.ToString("0.00") + "] > " + path;
                FeelGoodPlugin.Log.LogInfo(string.Format("[totem] part {0} from {1}: {2} renderers, bounds size {3} centre {4}; first: {5}",
                    part.Name, part.Src, rs.Count, local.size.ToString("0.00"), local.center.ToString("0.00"), path));
            }
            Quaternion align = Quaternion.identity;
            Vector3 sz = Vector3.one * part.Scale;
            if (part.Length > 0f)
            {
                // Length scales the model along its longest axis, turned upright; Width (or the same factor) across it
                Vector3 lsz = local.size;
                // Picks the longest axis, preferring x and then y on ties. An x axis is turned 90
                // degrees about z and a z axis 90 degrees about x, so the length stands upright.
                int ax = lsz.x >= lsz.y && lsz.x >= lsz.z ? 0 : (lsz.y >= lsz.z ? 1 : 2);
                align = ax == 0 ? Quaternion.Euler(0f, 0f, 90f) : (ax == 1 ? Quaternion.identity : Quaternion.Euler(90f, 0f, 0f));
                float s = part.Length / Mathf.Max(0.0001f, lsz[ax]);
                float cross = 0f;
                for (int k = 0; k < 3; k++)
                    if (k != ax) cross = Mathf.Max(cross, lsz[k]);
                // Width divides by the largest of the other two sides. Without Width, the cross
                // axes reuse the length factor, which gives uniform scaling.
                float w = part.Width > 0f ? part.Width / Mathf.Max(0.0001f, cross) : s;
                sz = new Vector3(w, w, w);
                sz[ax] = s;
            }
            Quaternion q = Quaternion.Euler(euler) * align;
            // Measures the height of the rotated bounds and scales uniformly to fit it. A span of
            // 3.8 with a Height of 1.9 gives a scale of 0.5 on every axis.
            if (part.Length <= 0f && part.Height > 0f)
            {
                float ry = float.MaxValue, hi = float.MinValue;
                foreach (Vector3 wc in Corners(local))
                {
                    float h = (q * (wc - local.center)).y;
                    ry = Mathf.Min(ry, h);
                    hi = Mathf.Max(hi, h);
                }
                sz = Vector3.one * (part.Height / Mathf.Max(0.0001f, hi - ry));
            }
            // height span of the scaled, rotated model, so its base lands at `at`
            float by = float.MaxValue, ty = float.MinValue, bz = 0f;
            // Corners are taken relative to the bounds centre, so by is negative and ty is
            // positive. halfZ is the largest distance of any corner along z.
            foreach (Vector3 wc in Corners(local))
            {
                Vector3 v = q * Vector3.Scale(wc - local.center, sz);
                by = Mathf.Min(by, v.y);
                ty = Mathf.Max(ty, v.y);
                bz = Mathf.Max(bz, Mathf.Abs(v.z));
            }
            // For example, at.y of 1.0 with a rotated span from -0.4 to 0.4 gives a top of 1.8,
            // which the next OnPrev part stands on.
            top = at.y + (ty - by);
            halfZ = bz;

            GameObject partObj = new GameObject("fg_" + part.Name) { layer = state.gameObject.layer };
            partObj.transform.SetParent(state, false);
            partObj.transform.localRotation = q;
            partObj.transform.localScale = sz;
            // Maps the scaled bounds centre to (at.x, at.y - by, at.z), which puts the lowest
            // corner exactly at at.y and centres the model over at's x and z.
            partObj.transform.localPosition = new Vector3(at.x, at.y - by, at.z) - q * Vector3.Scale(local.center, sz);
            var root = new Dictionary<Transform, Transform> { { src.transform, partObj.transform } };
            foreach (var row in meshes)
            {
                // Rebuilds the renderer's chain of parents below the new part object, so the
                // source's internal offsets are kept.
                Transform n = Node(row.src.transform, src.transform, root);
                n.gameObject.AddComponent<MeshFilter>().sharedMesh = row.mesh;
                Renderer mr = n.gameObject.AddComponent<MeshRenderer>();
                mr.sharedMaterials = row.mats;
                mr.shadowCastingMode = row.src.shadowCastingMode;
                mr.receiveShadows = row.src.receiveShadows;
            }
            return partObj.transform;
        }

        /// <summary>
        /// Leaves out triangles without UV area; unreadable meshes are returned as they are. Results are cached per mesh.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> Cleaned = new Dictionary<Mesh, Mesh>();
        private static Mesh NoBlankTriangles(Mesh mesh)
        {
            // Meshes that are null or unreadable are returned unchanged and are not cached.
            if (mesh == null || !mesh.isReadable) return mesh;
            if (Cleaned.TryGetValue(mesh, out Mesh done)) return done;
            Vector2[] uv = mesh.uv;
            Mesh result = mesh;
            // Filtering runs only when every vertex has a UV; otherwise the mesh is cached as it
            // is.
            if (uv != null && uv.Length == mesh.vertexCount)
            {
                var subs = new List<int[]>();
                int removed = 0;
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    int[] tris = mesh.GetTriangles(sub);
                    var kept = new List<int>(tris.Length);
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        Vector2 a = uv[tris[i]], b = uv[tris[i + 1]], c = uv[tris[i + 2]];
                        // Half the absolute cross product of two triangle edges in UV space is the
                        // triangle's UV area. Three corners with the same UV give an area of 0, so
                        // that triangle is dropped.
                        if (Mathf.Abs((b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y)) * 0.5f < 1e-9f)
                        {
                            removed++;
                            continue;
                        }
                        kept.Add(tris[i]); kept.Add(tris[i + 1]); kept.Add(tris[i + 2]);
                    }
                    subs.Add(kept.ToArray());
                }
                // The mesh is copied only when something was removed. The source mesh itself is
                // never modified.
                if (removed > 0)
                {
                    result = UnityEngine.Object.Instantiate(mesh);
                    result.name = mesh.name + "_fg";
                    for (int sub = 0; sub < subs.Count; sub++)
                        result.SetTriangles(subs[sub], sub);
                    FeelGoodPlugin.Log.LogInfo(string.Format("[totem] mesh {0}: {1} triangles without UV area left out", mesh.name, removed));
                }
            }
            // Unchanged meshes are cached too, so the check runs only once per source mesh.
            Cleaned[mesh] = result;
            return result;
        }

        /// <summary>
        /// Memoised recursion: it climbs until it reaches a transform that is already mapped,
        /// starting from the source root, then creates the missing levels on the way back down with
        /// copied local transforms. Renderers that share a parent therefore share one copy of it.
        /// It relies on the transform lying under the root.
        /// </summary>
        private static Transform Node(Transform from, Transform root, Dictionary<Transform, Transform> nodes)
        {
            if (nodes.TryGetValue(from, out Transform done)) return done;
            Transform parent = Node(from.parent, root, nodes);
            GameObject obj = new GameObject(from.name) { layer = parent.gameObject.layer };
            obj.transform.SetParent(parent, false);
            obj.transform.localPosition = from.localPosition;
            obj.transform.localRotation = from.localRotation;
            obj.transform.localScale = from.localScale;
            nodes[from] = obj.transform;
            return obj.transform;
        }

        /// <summary>
        /// Items, and sources without a new-state root, always use the whole source.
        /// </summary>
        private static Transform StateRoot(GameObject src, bool item, Look look)
        {
            WearNTear nt = src.GetComponent<WearNTear>();
            if (item || nt == null || nt.m_new == null)
                return src.transform;
            switch (look)
            {
                case Look.Worn:
                    return (nt.m_worn != null ? nt.m_worn : nt.m_new).transform;
                case Look.Broken:
                    return (nt.m_broken != null ? nt.m_broken : nt.m_worn != null ? nt.m_worn : nt.m_new).transform;
                default:
                    return nt.m_new.transform;
            }
        }

        /// <summary>
        /// Matches "low" or "lod" when no letter borders them, "_low", "lod" followed by a digit,
        /// or "snow", ignoring case. "Rock_LOD1" and "pole_low" match; "Slowly" does not.
        /// </summary>
        internal static readonly Regex LodName = new Regex(@"(^|[^a-z])(low|lod)([^a-z]|$)|_low|lod\d|snow", RegexOptions.IgnoreCase);

        /// <summary>
        /// The renderers to copy: those under the root with a mesh, of the first LOD level where there is a LODGroup, minus
        /// shadow-only ones and those whose name or material name looks like a low LOD or snow.
        /// </summary>
        private static List<MeshRenderer> Wanted(GameObject src, Transform root, bool item)
        {
            // Only a LODGroup on the source's root object counts; its first level limits which
            // renderers may be copied.
            LODGroup g = src.GetComponent<LODGroup>();
            HashSet<Renderer> highest = g != null && g.lodCount > 0
                ? new HashSet<Renderer>(g.GetLODs()[0].renderers.Where(r => r != null))
                : null;
            var list = new List<MeshRenderer>();
            foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                if (highest != null && !highest.Contains(r)) continue;
                if (r.shadowCastingMode == ShadowCastingMode.ShadowsOnly) continue;
                if (LodName.IsMatch(r.name)) continue;
                // One material whose name matches is enough to drop the whole renderer.
                if (r.sharedMaterials.Any(m => m != null && LodName.IsMatch(m.name))) continue;
                list.Add(r);
            }
            return list;
        }

        /// <summary>
        /// Yields the eight corners of the box, taking each sign combination of its extents.
        /// </summary>
        private static IEnumerable<Vector3> Corners(Bounds b)
        {
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2)
                        yield return b.center + Vector3.Scale(b.extents, new Vector3(x, y, z));
        }
    }
}
