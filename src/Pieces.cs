/*
 * Registers the calm posts once vanilla prefabs are available. For each form and tier definition
 * it clones the first base prefab that exists, then rebuilds the clone's model, snap points,
 * support, protected-area trigger, an unlit glow and a CalmPost component. It renders an icon and
 * records the prefab in Registered. Recipes and crafting stations come from config strings read by
 * ParseRecipe. ApplyConfig rewrites them on the registered pieces whenever a config entry changes,
 * the configuration is synchronized or a game starts, and it does nothing until ObjectDB holds
 * items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace FeelGood
{
    // Calm posts: buildable pieces cloned from vanilla prefabs, three forms by seven tiers,
    // with recipes and crafting stations taken from the config.
    public static partial class Pieces
    {
        /// <summary>
        /// Hammer category shared by every calm post; Add registers it once before adding any
        /// piece.
        /// </summary>
        public const string CalmCategory = "CalmPosts";
        /// <summary>
        /// Category of the tailor's dummy, which is built in the other part of this partial class.
        /// </summary>
        private const string Category = "Misc";

        // How far the top snap point may sit from a solid box collider before a cap box is added.
        internal const float CapReach = 0.1f;

        /// <summary>
        /// Size of the cap box added in SetupSupport; half its height is the drop below the top
        /// snap point, so the cap's top face lies on the point.
        /// </summary>
        internal static readonly Vector3 CapSize = new Vector3(0.24f, 0.12f, 0.24f);

        // Vanilla prefabs to clone a form 0 post from, per tier; the first one found is used.
        private static readonly string[][] TotemBases =
        {
            new[] { "wood_pole2", "wood_pole" },
            new[] { "wood_pole2", "wood_pole" },
            new[] { "stone_pillar", "stone_pile" },
            new[] { "stave_pole_2m", "darkwood_pole" },
            new[] { "stone_pillar", "stone_pile" },
            new[] { "stave_pole_2m", "darkwood_pole" },
            new[] { "stone_pillar", "stone_pile" },
        };

        /// <summary>
        /// Copied into each form 0 Def's Compare and indexed by tier like TotemBases.
        /// </summary>
        private static readonly string[][] TotemCompare =
        {
            new[] { "wood_pole_log", "wood_pole2" },
            new[] { "wood_pole_log", "wood_pole2" },
            new[] { "stone_pillar", "stone_wall_1x1" },
            new[] { "woodiron_pole", "stave_deco_pole_2m", "stave_pole_2m" },
            new[] { "stone_pillar", "stone_wall_1x1" },
            new[] { "woodiron_pole", "stave_deco_pole_2m", "stave_pole_2m" },
            new[] { "stone_pillar", "stone_wall_1x1" },
        };

        // One post to build: which form, which tier, and where its parts come from.
        public sealed class Def
        {
            /// <summary>
            /// 0, 1 or 2; chooses bases, model parts, glow colour and the config column.
            /// </summary>
            public int Form;
            /// <summary>
            /// 0 to 6; indexes the config arrays, TotemBases and CalmTiers.Radius.
            /// </summary>
            public int Tier;
            /// <summary>
            /// Key in Registered and the stem of the "$Id" and "$Id_desc" localization tokens.
            /// </summary>
            public string Id;
            public string[] Bases;     // vanilla prefabs to clone from, first found wins
            public string[] Compare;
            /// <summary>
            /// Set by AddOne only after the piece was added; stays null for a post that could not
            /// be built.
            /// </summary>
            public GameObject Prefab;
        }

        // Three forms by seven tiers, tier by tier.
        public static readonly List<Def> Defs = BuildDefs();

        /// <summary>
        /// Ids of form 0 at tiers 1, 2 and 3.
        /// </summary>
        public static readonly string[] Prefabs = new[]
        {
            CalmTiers.Id(CalmTiers.Totem, 1), CalmTiers.Id(CalmTiers.Totem, 2), CalmTiers.Id(CalmTiers.Totem, 3),
        };

        // Registered prefabs by id.
        public static readonly Dictionary<string, GameObject> Registered = new Dictionary<string, GameObject>();

        /// <summary>
        /// Tier-major order, so a definition sits at index tier * 3 + form; tier 2 form 1 is at
        /// index 7.
        /// </summary>
        private static List<Def> BuildDefs()
        {
            var list = new List<Def>();
            for (int tier = 0; tier < CalmTiers.Count; tier++)
            for (int form = 0; form < CalmTiers.Forms; form++)
            {
                var d = new Def { Form = form, Tier = tier, Id = CalmTiers.Id(form, tier) };
                // Form 1 always starts from stone, form 2 from wood poles below tier 2 and stave
                // poles from tier 2, form 0 from its tier's TotemBases row.
                d.Bases = form == CalmTiers.Totem ? TotemBases[tier]
                    : form == CalmTiers.Obelisk ? new[] { "stone_pillar", "stone_pile" }
                    : tier >= 2 ? new[] { "stave_pole_2m", "darkwood_pole" }
                    : new[] { "wood_pole2", "wood_pole" };
                d.Compare = form == CalmTiers.Totem ? TotemCompare[tier]
                    : form == CalmTiers.Obelisk ? new[] { "stone_pillar", "stone_wall_1x1" }
                    : tier >= 2 ? new[] { "piece_chest" }
                    : new[] { "piece_chest_wood" };
                list.Add(d);
            }
            return list;
        }

        /// <summary>
        /// Linear search; an unknown id gives null, which ApplyConfig skips.
        /// </summary>
        public static Def DefOf(string id) => Defs.FirstOrDefault(d => d.Id == id);

        /// <summary>
        /// Must subscribe before vanilla prefabs become available, since Add unhooks itself after
        /// its one run. With Totems off nothing is hooked and Registered stays empty.
        /// </summary>
        public static void Init()
        {
            if (!Cfg.Totems.Value) return;
            PrefabManager.OnVanillaPrefabsAvailable += Add;

            // A synchronized configuration can change every recipe at once, so all posts are
            // re-applied.
            SynchronizationManager.OnConfigurationSynchronized += (_, __) => ApplyConfig();
            for (int i = 0; i < CalmTiers.Count; i++)
            {
                // Radius changes need no new recipe, only CalmPost.ApplyAll.
                Cfg.TotemRadius[i].SettingChanged += (_, __) => CalmPost.ApplyAll();
                for (int form = 0; form < CalmTiers.Forms; form++)
                {
                    // Any recipe or station change re-applies every post, not only the one whose
                    // entry changed.
                    Cfg.PostRecipe[form][i].SettingChanged += (_, __) => ApplyConfig();
                    Cfg.PostStation[form][i].SettingChanged += (_, __) => ApplyConfig();
                }
            }
            Cfg.PostRegulator.SettingChanged += (_, __) => CalmPost.ApplyAll();
            Cfg.PostLight.SettingChanged += (_, __) => CalmPost.ApplyAll();
        }

        // Recipe and crafting station of every calm post, re-read from config whenever it changes.
        public static void ApplyConfig()
        {
            // Nothing to resolve the items against until ObjectDB is filled.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return;

            // Each post has its own try, so one failing post leaves the others updated.
            foreach (var entry in Registered)
            {
                var d = DefOf(entry.Key);
                try
                {
                    var piece = entry.Value != null ? entry.Value.GetComponent<Piece>() : null;
                    if (piece == null || d == null) continue;

                    // Each recipe part is resolved to its item prefab, with the part's amount and
                    // recovery turned on.
                    var resources = new List<Piece.Requirement>();
                    foreach (var r in RecipeOf(d))
                    {
                        // Report a misspelt item instead of dropping it silently.
                        var item = ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>();
                        if (item == null)
                        {
                            FeelGoodPlugin.Log.LogWarning($"{d.Id} recipe: unknown item '{r.Item}'.");
                            continue;
                        }
                        resources.Add(new Piece.Requirement { m_resItem = item, m_amount = r.Amount, m_recover = true });
                    }
                    // When no part resolves, the piece keeps its previous requirements rather than
                    // becoming free.
                    if (resources.Count > 0) piece.m_resources = resources.ToArray();

                    var stationName = StationOf(d);
                    // An empty station makes the post hand-craftable; an unknown name keeps the
                    // old station and logs a warning.
                    if (stationName.Length == 0)
                    {
                        piece.m_craftingStation = null;
                    }
                    else
                    {
                        var station = ZNetScene.instance != null
                            ? ZNetScene.instance.GetPrefab(stationName)?.GetComponent<CraftingStation>()
                            : null;
                        if (station != null) piece.m_craftingStation = station;
                        else FeelGoodPlugin.Log.LogWarning($"{d.Id}: unknown crafting station '{stationName}'.");
                    }
                }
                catch (Exception e)
                {
                    FeelGoodPlugin.Log.LogWarning($"Could not apply the recipe of {entry.Key}: {e.Message}");
                }
            }

            // Refreshes the local player's build menu so the new costs show at once.
            if (Player.m_localPlayer != null) Player.m_localPlayer.UpdateAvailablePiecesList();
        }

        // Crafting station id from the config ("" = hand-craftable).
        public static string StationOf(Def d) => (Cfg.PostStation[d.Form][d.Tier].Value ?? "").Trim();

        // The post's recipe from its config entry, the shipped default when that entry
        // holds no valid part.
        private static List<RequirementConfig> RecipeOf(Def d)
        {
            // One valid part is enough to use the config: "Wood:10, Bad" yields Wood 10 and never
            // falls back.
            var parsed = ParseRecipe(Cfg.PostRecipe[d.Form][d.Tier].Value, d.Id);
            if (parsed.Count > 0) return parsed;

            FeelGoodPlugin.Log.LogWarning($"No valid entry in the recipe of {d.Id}; using the default.");
            // The shipped default goes through the same parser.
            return ParseRecipe(CalmTiers.Recipe[d.Form][d.Tier], d.Id);
        }

        // "Wood:10, LeatherScraps:8" into requirement configs; unknown shapes are skipped,
        // not fatal, so a typo in one entry still leaves the rest of the recipe usable.
        public static List<RequirementConfig> ParseRecipe(string recipe, string what)
        {
            // Null, empty or blank text gives an empty list, which makes RecipeOf fall back.
            var list = new List<RequirementConfig>();
            if (string.IsNullOrWhiteSpace(recipe)) return list;
            // Comma and semicolon both separate parts, and empty parts are dropped:
            // "Wood:10;;Stone:x" keeps Wood 10 and warns about "Stone:x".
            foreach (var entry in recipe.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = entry.Split(':');
                // Needs exactly one colon, a non-blank name and a positive whole amount, so
                // "Wood:0" and "a:b:c" are rejected.
                if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out var amount) && amount > 0
                    && kv[0].Trim().Length > 0)
                    list.Add(new RequirementConfig(kv[0].Trim(), amount, 0, true));
                else
                    FeelGoodPlugin.Log.LogWarning($"Ignoring invalid recipe entry '{entry}' for {what}.");
            }
            return list;
        }

        /// <summary>
        /// Runs on the vanilla-prefabs event. The category comes first, and each post is added in
        /// its own try.
        /// </summary>
        private static void Add()
        {
            try
            {
                PieceManager.Instance.AddPieceCategory(CalmCategory);

                foreach (var d in Defs)
                    try { AddOne(d); } catch (Exception e) { FeelGoodPlugin.Log.LogError($"Could not register {d.Id}: {e}"); }
            }
            catch (Exception e)
            {
                FeelGoodPlugin.Log.LogError($"Could not register the calm posts: {e}");
            }
            finally
            {
                // Unhooks even after a failure, so registration runs at most once per
                // subscription.
                PrefabManager.OnVanillaPrefabsAvailable -= Add;
            }
        }

        private static void AddOne(Def d)
        {
            // First base name that exists as a prefab. When none does, this post is skipped and
            // never enters Registered.
            var baseName = d.Bases.FirstOrDefault(n => PrefabManager.Instance.GetPrefab(n) != null);
            if (baseName == null) { FeelGoodPlugin.Log.LogError($"No base prefab for {d.Id}"); return; }

            var config = new PieceConfig
            {
                Name = "$" + d.Id,
                Description = "$" + d.Id + "_desc",
                PieceTable = "Hammer",
                Category = CalmCategory,
                CraftingStation = StationOf(d),
            };
            foreach (var req in RecipeOf(d)) config.AddRequirement(req);

            // Clones baseName under the post's id with the config above.
            var custom = new CustomPiece(d.Id, baseName, config);
            if (custom.PiecePrefab == null) { FeelGoodPlugin.Log.LogError($"Cloning {baseName} failed."); return; }

            // The clone is rebuilt before it is handed to PieceManager.
            Setup(custom.PiecePrefab, d);
            // An empty station in the config must leave the clone hand-craftable, so any station
            // it carries from its base is cleared.
            if (string.IsNullOrWhiteSpace(StationOf(d))) custom.Piece.m_craftingStation = null;
            // Rendered after Setup so the icon shows the rebuilt model; null if rendering failed.
            custom.Piece.m_icon = RenderIcon(custom.PiecePrefab, 128);
            PieceManager.Instance.AddPiece(custom);

            // Filled only after AddPiece, so ApplyConfig sees only posts that were added.
            Registered[d.Id] = custom.PiecePrefab;
            d.Prefab = custom.PiecePrefab;
        }

        private static void Setup(GameObject prefab, Def d)
        {
            // The clone's scale is reset to one, so local sizes below are in metres.
            prefab.transform.localScale = Vector3.one;

            var piece = prefab.GetComponent<Piece>();
            piece.m_canRotate = true;
            piece.m_canBeRemoved = true;
            piece.m_groundOnly = false;
            piece.m_comfort = 0;
            piece.m_isUpgrade = false;

            // Clone templates carry whatever their source was; these are standing posts.
            foreach (var c in prefab.GetComponents<Component>().ToArray())
                if (c is Container || c is Sign || c is Fireplace) UnityEngine.Object.DestroyImmediate(c);

            // The post's model, assembled from its parts; a part is looked up as a prefab, then as an item.
            TotemModel.Build(prefab, TotemModel.Parts(d.Form, d.Tier),
                n => PrefabManager.Instance.GetPrefab(n) ?? ObjectDB.instance?.GetItemPrefab(n));

            // Snap points are computed from the rebuilt model's vertices, and SetupSupport looks
            // up snap_bottom and snap_top, so the model, the snap points and the support must be
            // done in that order.
            AddSnapPoints(prefab);
            SetupSupport(prefab);

            // The protected area: a tall vertical trigger capsule with the tier's radius.
            var areaObj = new GameObject(CalmPost.AreaName) { layer = LayerMask.NameToLayer("character_trigger") };
            areaObj.transform.SetParent(prefab.transform, false);
            // Direction 1 is Unity's Y axis, so the 200 m capsule stands upright around the post.
            var col = areaObj.AddComponent<CapsuleCollider>();
            col.isTrigger = true;
            col.direction = 1;
            col.height = CalmPost.AreaHeight;
            col.radius = CalmTiers.Radius[d.Tier];
            // The trigger is marked as a player base area.
            areaObj.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;

            // Small glow above the top of the post, off by default.
            var bounds = LocalBounds(prefab.transform);
            var glowObj = new GameObject(CalmPost.GlowName);
            glowObj.transform.SetParent(prefab.transform, false);
            glowObj.transform.localPosition = new Vector3(bounds.center.x, bounds.max.y + 0.25f, bounds.center.z);
            var light = glowObj.AddComponent<Light>();
            light.type = LightType.Point;
            light.shadows = LightShadows.None;
            // Range grows with tier: 5 m at tier 0, 8.6 m at tier 6.
            light.range = 5f + d.Tier * 0.6f;
            light.intensity = 1.1f;
            light.color = d.Form == CalmTiers.Obelisk ? new Color(0.55f, 0.75f, 1f)
                : d.Form == CalmTiers.Chest ? new Color(1f, 0.78f, 0.45f) : new Color(1f, 0.62f, 0.3f);
            light.enabled = false;

            // Tier and Form are stored on the prefab's component, so every built post carries
            // them.
            var post = prefab.AddComponent<CalmPost>();
            post.Tier = d.Tier;
            post.Form = d.Form;
        }

        // Six snap points per piece: four corners, top, bottom.
        internal static void AddSnapPoints(GameObject prefab)
        {
            // Runs backwards because destroying a child shifts the indices of the ones after it.
            for (int i = prefab.transform.childCount - 1; i >= 0; i--)
            {
                var child = prefab.transform.GetChild(i);
                if (child.CompareTag("snappoint")) UnityEngine.Object.DestroyImmediate(child.gameObject);
            }

            var points = LocalPoints(prefab.transform).ToList();
            // A model with no readable points gets a single origin point, so all six snap points
            // land at the origin.
            if (points.Count == 0) points.Add(Vector3.zero);
            float minY = points.Min(v => v.y), maxY = points.Max(v => v.y);
            // Foot points lie within 0.25 m of the lowest vertex, top points within 0.15 m of the
            // highest.
            var footPts = points.Where(v => v.y <= minY + 0.25f).ToList();
            var bounds = BoundsOf(footPts);
            var topBounds = BoundsOf(points.Where(v => v.y >= maxY - 0.15f));
            var mid = bounds.center;

            // The foot point furthest toward (sx, sz), put on the floor.
            Vector3 Corner(float sx, float sz)
            {
                // Scores each foot point by its offset from mid along (sx, sz). With feet at the
                // corners of a 1 m square and mid (0.5, 0.5), Corner(1, -1) scores (1, 0) at 1 and
                // picks it. On a tie the first point found wins.
                var best = footPts[0]; float bestScore = float.MinValue;
                foreach (var v in footPts)
                {
                    var score = sx * (v.x - mid.x) + sz * (v.z - mid.z);
                    if (score > bestScore) { bestScore = score; best = v; }
                }
                return new Vector3(best.x, minY, best.z);
            }

            var snaps = new[]
            {
                ("snap_c0", Corner(-1f, -1f)),
                ("snap_c1", Corner(1f, -1f)),
                ("snap_c2", Corner(1f, 1f)),
                ("snap_c3", Corner(-1f, 1f)),
                ("snap_bottom", new Vector3(mid.x, minY, mid.z)),
                ("snap_top", new Vector3(topBounds.center.x, maxY, topBounds.center.z)),
            };
            foreach (var (name, pos) in snaps)
            {
                // Snap points are tagged "snappoint" on the prefab's layer and created inactive.
                var go = new GameObject(name) { layer = prefab.layer, tag = "snappoint" };
                go.transform.SetParent(prefab.transform, false);
                go.transform.localPosition = pos;
                go.SetActive(false);
            }
        }

        // Centre of mass over the bottom snap point at half the model's height, and a small cap
        // box under the top snap point when no solid box collider reaches it.
        internal static void SetupSupport(GameObject prefab)
        {
            // Without WearNTear there is no support to tune and no cap is added.
            var wear = prefab.GetComponent<WearNTear>();
            if (wear == null) return;

            var root = prefab.transform;
            var bottom = root.Find("snap_bottom");
            var top = root.Find("snap_top");
            // Needs snap points from AddSnapPoints first.
            if (bottom == null || top == null) return;

            var bounds = LocalBounds(root);
            // For a model spanning 0 to 2 m the centre of mass sits 1 m up, straight above the
            // bottom snap point.
            wear.m_comOffset = new Vector3(bottom.localPosition.x, (bounds.min.y + bounds.max.y) * 0.5f, bottom.localPosition.z);

            var topPos = top.localPosition;
            float nearest = float.MaxValue;
            string nearestName = "none";
            // Includes inactive children. Triggers are skipped because they carry no load.
            foreach (var box in prefab.GetComponentsInChildren<BoxCollider>(true))
            {
                if (box.isTrigger) continue;
                // m maps box space into root space. The top snap point is moved into box space,
                // clamped to the box's nearest surface point, and mapped back to measure the gap.
                var m = root.worldToLocalMatrix * box.transform.localToWorldMatrix;
                var p = m.inverse.MultiplyPoint3x4(topPos);
                var min = box.center - box.size * 0.5f;
                var max = box.center + box.size * 0.5f;
                var clamped = new Vector3(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z));
                float dist = Vector3.Distance(m.MultiplyPoint3x4(clamped), topPos);
                if (dist < nearest)
                {
                    nearest = dist;
                    nearestName = box.name;
                }
            }

            // A gap of 0.15 m exceeds CapReach and adds a cap. With no solid box at all, nearest
            // stays at MaxValue, a cap is always added and the log names "none".
            bool addCap = nearest > CapReach;
            if (addCap)
            {
                // The cap goes under FG_Col when the model has one, otherwise under the root.
                var parent = root.Find("FG_Col") ?? root;
                var cap = new GameObject("c_top_cap") { layer = prefab.layer };
                cap.transform.SetParent(parent, false);
                // With CapSize.y at 0.12 the cap's centre sits 0.06 m below the snap point, so its
                // top face touches it.
                cap.transform.position = root.TransformPoint(topPos - Vector3.up * CapSize.y * 0.5f);
                cap.transform.rotation = root.rotation;
                cap.AddComponent<BoxCollider>().size = CapSize;
            }

            FeelGoodPlugin.Log.LogInfo(
                string.Format("[totem] support {0}: centre of mass {1:0.00} m up (model {2:0.00}..{3:0.00}), ",
                    prefab.name, wear.m_comOffset.y, bounds.min.y, bounds.max.y)
                + string.Format("top snap point {0:0.0} cm from collider {1}{2}",
                    nearest * 100f, nearestName, addCap ? ", cap box added" : ""));
        }

        /// <summary>
        /// The first point starts a zero-size box and later points widen it; no points give default
        /// Bounds at the origin with zero size.
        /// </summary>
        private static Bounds BoundsOf(IEnumerable<Vector3> pts)
        {
            bool any = false;
            var b = default(Bounds);
            foreach (var p in pts)
            {
                if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                else b.Encapsulate(p);
            }
            return b;
        }

        internal static Bounds LocalBounds(Transform root)
        {
            var points = LocalPoints(root).ToList();
            // Without mesh points it falls back to a 1 m box spanning 0 to 1 m up.
            if (points.Count <= 0) return new Bounds(Vector3.up * 0.5f, Vector3.one);
            return BoundsOf(points);
        }

        // Mesh vertices of the visible model in the root's local space: the intact model of a
        // WearNTear, the first LOD only, no shadow-only renderers. Unreadable meshes give
        // their bounds' corners.
        internal static IEnumerable<Vector3> LocalPoints(Transform root)
        {
            // The model is read from WearNTear's intact object when there is one, so damaged
            // variants don't widen the bounds.
            var wear = root.GetComponent<WearNTear>();
            var model = wear != null && wear.m_new != null ? wear.m_new.transform : root;
            var lod = root.GetComponent<LODGroup>();
            // Only the first LOD's renderers count; without an LODGroup every renderer does.
            var allowed = lod != null ? new HashSet<Renderer>(lod.GetLODs()[0].renderers.Where(r => r != null)) : null;

            foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                if (filter.sharedMesh == null || renderer == null) continue;
                if (allowed != null && !allowed.Contains(renderer)) continue;
                if (renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly) continue;

                // Maps mesh space into root space.
                var m = root.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                // Mesh vertices are read only when the mesh is readable; otherwise the eight
                // corners of its bounds stand in.
                IEnumerable<Vector3> verts = filter.sharedMesh.isReadable
                    ? filter.sharedMesh.vertices
                    : Corners(filter.sharedMesh.bounds);
                // The method is a lazy iterator, so each caller's enumeration walks the hierarchy
                // again.
                foreach (var v in verts) yield return m.MultiplyPoint3x4(v);
            }
        }

        private static IEnumerable<Vector3> Corners(Bounds b)
        {
            // Yields the eight corners of the box, one per sign combination of its extents.
            for (int x = -1; x <= 1; x += 2)
            for (int y = -1; y <= 1; y += 2)
            for (int z = -1; z <= 1; z += 2)
                yield return b.center + Vector3.Scale(b.extents, new Vector3(x, y, z));
        }

        // Renders a copy of the prefab's visible meshes into a square icon; null on failure.
        internal static Sprite RenderIcon(GameObject src, int px)
        {
            // Meshes are copied under a separate holder so rendering never moves or changes the
            // prefab.
            GameObject holder = null;
            try
            {
                holder = new GameObject("fg_icon");
                var wear = src.GetComponent<WearNTear>();
                var model = wear != null && wear.m_new != null ? wear.m_new.transform : src.transform;
                var lod = src.GetComponent<LODGroup>();
                // Same LOD filter as LocalPoints, but shadow-only renderers are copied here too.
                var allowed = lod != null ? new HashSet<Renderer>(lod.GetLODs()[0].renderers.Where(r => r != null)) : null;

                foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
                {
                    var renderer = filter.GetComponent<MeshRenderer>();
                    if (renderer == null || filter.sharedMesh == null) continue;
                    if (allowed != null && !allowed.Contains(renderer)) continue;

                    var copy = new GameObject(filter.name);
                    copy.transform.SetParent(holder.transform, false);
                    // Copies each part's pose relative to the prefab root, so the holder rebuilds
                    // the model at the origin.
                    var m = src.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                    copy.transform.localPosition = m.GetColumn(3);
                    copy.transform.localRotation = m.rotation;
                    copy.transform.localScale = m.lossyScale;
                    copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    copy.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                }

                // The copy is turned 35 degrees about the vertical axis, then tilted 18 degrees,
                // and rendered into a px by px sprite without the cache.
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(holder)
                {
                    Rotation = Quaternion.Euler(18f, 0f, 0f) * Quaternion.Euler(0f, 35f, 0f),
                    Width = px,
                    Height = px,
                    ParticleSimulationTime = -1f,
                    UseCache = false,
                });
            }
            catch (Exception e)
            {
                FeelGoodPlugin.Log.LogWarning($"Icon rendering failed: {e.Message}");
                return null;
            }
            finally
            {
                // Runs after the return too, so the holder never stays in the scene.
                if (holder != null) UnityEngine.Object.DestroyImmediate(holder);
            }
        }

        /// <summary>
        /// When a game starts ObjectDB is filled, so recipes, stations and post settings are
        /// applied then.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class ApplyOnWorldStart
        {
            private static void Postfix() { ApplyConfig(); CalmPost.ApplyAll(); }
        }
    }
}
