/*
 * Turns a cloned wooden portal into a hammer-buildable rune circle and keeps its recipe in step
 * with synchronized settings. Add runs once vanilla prefabs exist: it clones the portal, has Setup
 * rebuild the children into stone wear states, a rune disc, a convex collider and hidden snap
 * points, then renders an icon and stores the prefab in Registered. The portal's TeleportWorld is
 * kept, but it is rewired to the new rune renderer and proximity root. ApplyConfig rewrites the
 * enabled flag, requirements and crafting station on Registered. It runs on setting changes, on
 * sync and after each Game.Start. It does nothing until both Registered and a filled ObjectDB
 * exist. Its Harmony patches: Game.Awake adds the circle to the game's portal prefabs,
 * Game.FindRandomUnconnectedPortal lets circles pair only with circles, and
 * TeleportWorld.GetHoverText names the circle and tells to stand on it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using FeelGood.Camp;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FeelGood.Runes
{
    /// <summary>
    /// The rune circle piece: a clone of the wooden portal that keeps its TeleportWorld but gets its own model. That model is stone
    /// wear states, one rune disc, a flat collider and snap points.
    /// </summary>
    public static class RuneCirclePiece
    {
        public const string Prefab = "fg_runecircle";
        /// <summary>
        /// Computed once, when the class loads, from Prefab with the game's stable string hash.
        /// </summary>
        public static readonly int Hash = Prefab.GetStableHashCode();
        /// <summary>
        /// Null until Add succeeds; while it is null, ApplyConfig returns without doing anything.
        /// </summary>
        public static GameObject Registered;

        /// <summary>
        /// Name of the prefab that is cloned; StoneLike is the prefab whose sounds and effects are
        /// borrowed.
        /// </summary>
        private const string Base = "portal_wood";
        private const string StoneLike = "stone_floor_2x2";

        /// <summary>
        /// The piece is registered once vanilla prefabs are available; <see cref="Add"/> unsubscribes itself afterwards. Configuration
        /// changes and synchronization re-apply the settings.
        /// </summary>
        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Add;
            // The event arguments are ignored; every trigger re-applies the whole configuration.
            SynchronizationManager.OnConfigurationSynchronized += (_, __) => ApplyConfig();

            RuneCircleCfg.Enabled.SettingChanged += (_, __) => ApplyConfig();
            RuneCircleCfg.Recipe.SettingChanged += (_, __) => ApplyConfig();
            RuneCircleCfg.Station.SettingChanged += (_, __) => ApplyConfig();
        }

        /// <summary>
        /// The configured recipe, falling back to the default when it holds no valid entry.
        /// </summary>
        private static List<RequirementConfig> RecipeOf()
        {
            List<RequirementConfig> list = Pieces.ParseRecipe(RuneCircleCfg.Recipe.Value, Prefab);
            // Any parsed list with at least one entry is used as it is, even if ApplyConfig later
            // drops items it cannot find.
            if (list.Count > 0)
            {
                return list;
            }
            FeelGoodPlugin.Log.LogWarning("No valid entry in the recipe of " + Prefab + "; using the default.");
            return Pieces.ParseRecipe(RuneCircleCfg.DefaultRecipe, Prefab);
        }

        /// <summary>
        /// Applies the enabled flag, the recipe and the crafting station to the registered piece, then refreshes the local player's
        /// piece list.
        /// </summary>
        public static void ApplyConfig()
        {
            // Before Add has run, or while ObjectDB has no items (as at the main menu), item
            // lookups would all fail, so nothing is changed; Game.Start or a later sync retries.
            if (Registered == null || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0)
            {
                return;
            }
            try
            {
                Piece piece = Registered.GetComponent<Piece>();
                piece.m_enabled = RuneCircleCfg.Enabled.Value;

                List<Piece.Requirement> requirements = new List<Piece.Requirement>();
                foreach (RequirementConfig config in RecipeOf())
                {
                    // The null-conditional covers a name with no prefab as well as a prefab
                    // without an ItemDrop; both are skipped with a warning.
                    ItemDrop item = ObjectDB.instance.GetItemPrefab(config.Item)?.GetComponent<ItemDrop>();
                    if (item == null)
                    {
                        FeelGoodPlugin.Log.LogWarning("fg_runecircle recipe: unknown item '" + config.Item + "'.");
                        continue;
                    }
                    requirements.Add(new Piece.Requirement { m_resItem = item, m_amount = config.Amount, m_recover = true });
                }
                // If every entry is unknown, for example a recipe of only "Foo:3", the previous
                // resources are kept, so the piece never becomes free to build.
                if (requirements.Count > 0)
                {
                    piece.m_resources = requirements.ToArray();
                }

                // A null setting counts as empty, and whitespace is trimmed, so "  " also removes
                // the station requirement.
                string station = (RuneCircleCfg.Station.Value ?? "").Trim();
                if (station.Length == 0)
                {
                    piece.m_craftingStation = null;
                }
                else
                {
                    // With no ZNetScene, found stays null; the warning is logged and the current
                    // station is left unchanged.
                    CraftingStation found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(station)?.GetComponent<CraftingStation>() : null;
                    if (found != null)
                    {
                        piece.m_craftingStation = found;
                    }
                    else
                    {
                        FeelGoodPlugin.Log.LogWarning("fg_runecircle: unknown crafting station '" + station + "'.");
                    }
                }
            }
            catch (Exception e)
            {
                // The error is only logged, and the player's piece list below is still refreshed.
                FeelGoodPlugin.Log.LogWarning("Could not apply the recipe of " + Prefab + ": " + e.Message);
            }
            if (Player.m_localPlayer != null)
            {
                // Rebuilds the local build menu so a change to the enabled flag or the recipe
                // shows at once.
                Player.m_localPlayer.UpdateAvailablePiecesList();
            }
        }

        /// <summary>
        /// Clones the wooden portal into the rune circle and registers it with the hammer.
        /// </summary>
        private static void Add()
        {
            try
            {
                // The finally block still unsubscribes, so a missing base is never retried.
                if (PrefabManager.Instance.GetPrefab(Base) == null)
                {
                    FeelGoodPlugin.Log.LogError("No " + Base + "; no rune circle.");
                    return;
                }
                PieceConfig pieceConfig = new PieceConfig
                {
                    Name = "$fg_runecircle",
                    Description = "$fg_runecircle_desc",
                    PieceTable = "Hammer",
                    Category = "Misc",
                    CraftingStation = (RuneCircleCfg.Station.Value ?? "").Trim(),
                };
                foreach (RequirementConfig config in RecipeOf())
                {
                    pieceConfig.AddRequirement(config);
                }
                // CustomPiece clones Base under the name Prefab and applies pieceConfig to the
                // clone.
                CustomPiece custom = new CustomPiece(Prefab, Base, pieceConfig);
                if (custom.PiecePrefab == null)
                {
                    FeelGoodPlugin.Log.LogError("Cloning " + Base + " failed.");
                    return;
                }
                // Setup has to run before RenderIcon, which looks up the fg_new and fg_runes
                // children that Setup creates.
                Setup(custom.PiecePrefab);
                // A blank setting explicitly leaves the piece with no station, whatever the clone
                // carried.
                if (string.IsNullOrWhiteSpace(RuneCircleCfg.Station.Value))
                {
                    custom.Piece.m_craftingStation = null;
                }

                custom.Piece.m_enabled = RuneCircleCfg.Enabled.Value;
                // Headless servers have nothing to render with, so they get no icon.
                if (!GUIManager.IsHeadless())
                {
                    custom.Piece.m_icon = RenderIcon(custom.PiecePrefab);
                }
                PieceManager.Instance.AddPiece(custom);
                // Set only after registration succeeds, so ApplyConfig never sees a half-built
                // prefab.
                Registered = custom.PiecePrefab;
            }
            catch (Exception e)
            {
                FeelGoodPlugin.Log.LogError("Could not register the rune circle: " + e);
            }
            finally
            {
                // Runs on success and on failure alike, so Add handles at most one
                // prefabs-available event.
                PrefabManager.OnVanillaPrefabsAvailable -= Add;
            }
        }

        /// <summary>
        /// Rebuilds the cloned portal in place; the order matters because the captured references
        /// below point into children that are about to be destroyed.
        /// </summary>
        private static void Setup(GameObject prefab)
        {
            prefab.transform.localScale = Vector3.one;

            TeleportWorld portal = prefab.GetComponent<TeleportWorld>();
            // Read before the children are destroyed, because the portal's model renderer may sit
            // on one of them; InitMaterials receives this material.
            Material portalMaterial = portal.m_model != null ? portal.m_model.sharedMaterial : null;
            EffectFade targetFound = portal.m_target_found;
            Transform proximity = portal.m_proximityRoot;
            Transform playerBase = prefab.transform.Find("PlayerBase");

            // only the proximity root, PlayerBase and the target-found effect survive
            for (int i = prefab.transform.childCount - 1; i >= 0; i--)
            {
                // The loop walks backwards so that destroying a child does not shift the indices
                // of the children still to visit.
                Transform child = prefab.transform.GetChild(i);
                if (child == proximity || child == playerBase || (targetFound != null && child == targetFound.transform))
                {
                    continue;
                }
                // DestroyImmediate takes effect at once, so the later Find calls and the icon
                // render see only the rebuilt hierarchy.
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            foreach (LODGroup other in prefab.GetComponents<LODGroup>())
            {
                UnityEngine.Object.DestroyImmediate(other);
            }
            // The portal's own colliders are replaced by the single disc collider on fg_col.
            foreach (Collider col in prefab.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(col);
            }

            // Must run before State and the rune renderer read RuneCircleModel.Stone, Bed and
            // Rune.
            RuneCircleModel.InitMaterials(portalMaterial);

            Transform fresh = State(prefab.transform, "fg_new", worn: false, broken: false);
            Transform worn = State(prefab.transform, "fg_worn", worn: true, broken: false);
            Transform broken = State(prefab.transform, "fg_broken", worn: false, broken: true);
            // Only the fresh state starts active; WearNTear switches between the three states
            // through the fields set further down.
            worn.gameObject.SetActive(false);
            broken.gameObject.SetActive(false);

            Transform runes = CampUtil.Child(prefab.transform, "fg_runes", Vector3.zero, Quaternion.identity);
            MeshFilter decal = runes.gameObject.AddComponent<MeshFilter>();
            decal.sharedMesh = RuneCircleModel.Runes();
            MeshRenderer renderer = runes.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = RuneCircleModel.Rune;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            Transform collider = CampUtil.Child(prefab.transform, "fg_col", Vector3.zero, Quaternion.identity);
            MeshCollider footprint = collider.gameObject.AddComponent<MeshCollider>();
            footprint.sharedMesh = RuneCircleModel.Disc();
            // The disc mesh collider is marked convex.
            footprint.convex = true;

            if (proximity == null)
            {
                // Created when the clone had no proximity root, so TeleportWorld always gets one.
                proximity = CampUtil.Child(prefab.transform, "Proximity", Vector3.zero, Quaternion.identity);
            }
            proximity.localPosition = new Vector3(0f, 0.5f, 0f);
            portal.m_proximityRoot = proximity;
            // Pointing the portal's model at the rune renderer makes its connection colours tint
            // the runes.
            portal.m_model = renderer;

            // Black while unconnected; once a target is found, Glow scaled to 70%.
            portal.m_colorUnconnected = Color.black;
            portal.m_colorTargetfound = RuneCircle.Glow * 0.7f;
            portal.m_activationRange = 3.5f;
            portal.m_exitDistance = 0f;
            portal.m_allowAllItems = false;

            if (targetFound != null)
            {
                LayFlat(targetFound.transform);
            }

            // corners, bottom and top, and the edge midpoints
            float pillar = RuneCircleModel.Radius;
            (string name, Vector3 position)[] snapPoints =
            {
                ("snap_c0", new Vector3(-pillar, 0f, -pillar)),
                ("snap_c1", new Vector3(pillar, 0f, -pillar)),
                ("snap_c2", new Vector3(pillar, 0f, pillar)),
                ("snap_c3", new Vector3(-pillar, 0f, pillar)),
                ("snap_bottom", new Vector3(0f, 0f, 0f)),
                ("snap_top", new Vector3(0f, RuneCircleModel.Height, 0f)),
                ("snap_s0", new Vector3(0f, 0f, -pillar)),
                ("snap_s1", new Vector3(pillar, 0f, 0f)),
                ("snap_s2", new Vector3(0f, 0f, pillar)),
                ("snap_s3", new Vector3(-pillar, 0f, 0f)),
            };
            foreach ((string name, Vector3 position) in snapPoints)
            {
                // Each marker is an empty, inactive child with the prefab's layer and the
                // snappoint tag.
                GameObject point = new GameObject(name) { layer = prefab.layer, tag = "snappoint" };
                point.transform.SetParent(prefab.transform, false);
                point.transform.localPosition = position;
                point.SetActive(false);
            }

            Piece piece = prefab.GetComponent<Piece>();
            piece.m_canRotate = true;
            piece.m_canBeRemoved = true;
            // m_groundOnly is false, so the piece can go on built surfaces as well as ground,
            // though not on tilting ones.
            piece.m_groundOnly = false;
            piece.m_notOnTiltingSurface = true;
            piece.m_comfort = 0;
            piece.m_isUpgrade = false;

            WearNTear wear = prefab.GetComponent<WearNTear>();
            // Hands the three state objects from State to WearNTear.
            wear.m_new = fresh.gameObject;
            wear.m_worn = worn.gameObject;
            wear.m_broken = broken.gameObject;
            wear.m_materialType = WearNTear.MaterialType.Stone;
            wear.m_noRoofWear = false;
            wear.m_burnable = false;
            wear.m_supports = false;
            wear.m_autoCreateFragments = false;
            // An empty array means no fragment roots, matching m_autoCreateFragments being off.
            wear.m_fragmentRoots = new GameObject[0];
            // 0.0475 is half of 0.095, the snap_top height, so the centre of mass sits halfway up
            // the stones.
            wear.m_comOffset = new Vector3(0f, 0.0475f, 0f);

            // place, hit, destroy and switch effects come from the stone floor
            GameObject stone = PrefabManager.Instance.GetPrefab(StoneLike);
            // Without the stone floor the clone keeps the portal's effects; each source component
            // is also checked on its own.
            if (stone != null)
            {
                Piece stonePiece = stone.GetComponent<Piece>();
                WearNTear stoneWear = stone.GetComponent<WearNTear>();
                if (stonePiece != null)
                {
                    piece.m_placeEffect = stonePiece.m_placeEffect;
                }
                if (stoneWear != null)
                {
                    wear.m_destroyedEffect = stoneWear.m_destroyedEffect;
                    wear.m_hitEffect = stoneWear.m_hitEffect;
                    wear.m_switchEffect = stoneWear.m_switchEffect;
                }
            }

            // Added last, after TeleportWorld has been fully rewired.
            prefab.AddComponent<RuneCircle>();
            Trample(prefab);
        }

        /// <summary>
        /// One wear-state visual: the stones and the bed, each as its own child with its mesh and material.
        /// </summary>
        private static Transform State(Transform root, string name, bool worn, bool broken)
        {
            // Each state gets one child, and under it a stones child and a bed child.
            Transform state = CampUtil.Child(root, name, Vector3.zero, Quaternion.identity);
            (Mesh stones, Mesh bed) = RuneCircleModel.Stones(worn, broken);
            foreach ((Mesh mesh, Material material, string part) in new[]
            {
                (stones, RuneCircleModel.Stone, "stones"),
                (bed, RuneCircleModel.Bed, "bed"),
            })
            {
                Transform obj = CampUtil.Child(state, part, Vector3.zero, Quaternion.identity);
                MeshFilter filter = obj.gameObject.AddComponent<MeshFilter>();
                filter.sharedMesh = mesh;
                MeshRenderer renderer = obj.gameObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
            }
            return state;
        }

        /// <summary>
        /// Moves the portal's target-found effect down onto the circle: particles point up just above the ground, the light sits
        /// higher with a wider range, and the Black_suck effect is removed.
        /// </summary>
        private static void LayFlat(Transform fade)
        {
            // Resets the effect root so the offsets below are measured from the circle's centre.
            fade.localPosition = Vector3.zero;
            fade.localRotation = Quaternion.identity;
            foreach (Transform child in fade)
            {
                if (child.GetComponent<ParticleSystem>() != null)
                {
                    child.localPosition = new Vector3(0f, 0.15f, 0f);
                    // A rotation of -90 degrees about x turns local forward (+z) into +y, so the
                    // particles point up.
                    child.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                    Transform black = child.Find("Black_suck");
                    if (black != null)
                    {
                        UnityEngine.Object.DestroyImmediate(black.gameObject);
                    }
                }
                else if (child.GetComponent<Light>() != null)
                {
                    child.localPosition = new Vector3(0f, 0.7f, 0f);
                    child.GetComponent<Light>().range = 6f;
                }
                else
                {
                    // Children that are neither particles nor lights are only raised to 0.5.
                    child.localPosition = new Vector3(0f, 0.5f, 0f);
                }
            }
        }

        /// <summary>
        /// Adds a terrain modifier based on the fire pit's that paints the ground under the circle cleared, without levelling or smoothing it.
        /// </summary>
        private static void Trample(GameObject prefab)
        {
            // The true argument also finds a modifier on an inactive child; without a fire pit the
            // circle simply leaves the ground as it is.
            TerrainModifier template = PrefabManager.Instance.GetPrefab("fire_pit")?.GetComponentInChildren<TerrainModifier>(true);
            if (template == null)
            {
                return;
            }
            TerrainModifier mod = prefab.AddComponent<TerrainModifier>();
            mod.m_playerModifiction = template.m_playerModifiction;
            mod.m_paintHeightCheck = template.m_paintHeightCheck;
            mod.m_sortOrder = template.m_sortOrder;
            mod.m_level = false;
            mod.m_smooth = false;
            mod.m_square = false;
            // Only paint is applied: with level and smooth off, the terrain height stays
            // unchanged.
            mod.m_paintCleared = true;
            mod.m_paintType = TerrainModifier.PaintType.Dirt;
            // 1.24 reaches 0.1 beyond the 1.14 pillar offset, so the cleared ground shows just
            // past the stones.
            mod.m_paintRadius = 1.24f;
        }

        /// <summary>
        /// Renders the piece icon from a temporary copy of the fresh stones and the rune disc, the runes tinted orange.
        /// </summary>
        private static Sprite RenderIcon(GameObject prefab)
        {
            // Both are declared outside the try so the finally block can destroy them.
            GameObject tmp = null;
            Material icontint = null;
            // Parents each part to tmp, so it must only be called after tmp is assigned.
            void Add(Mesh mesh, Material m)
            {
                GameObject o = new GameObject(mesh.name);
                o.transform.SetParent(tmp.transform, false);
                o.AddComponent<MeshFilter>().sharedMesh = mesh;
                o.AddComponent<MeshRenderer>().sharedMaterial = m;
            }
            try
            {
                tmp = new GameObject("fg_icon");
                foreach (MeshFilter part in prefab.transform.Find("fg_new").GetComponentsInChildren<MeshFilter>(true))
                {
                    // Every fresh-state part, both stones and bed, is drawn with CampMats.IconTwin
                    // of its material.
                    Add(part.sharedMesh, CampMats.IconTwin(part.GetComponent<MeshRenderer>().sharedMaterial));
                }
                MeshFilter runes = prefab.transform.Find("fg_runes").GetComponent<MeshFilter>();
                Material runeTwin = CampMats.IconTwin(RuneCircleModel.Rune);
                // A copy is tinted, so the colour change never reaches the twin.
                icontint = runeTwin != null ? new Material(runeTwin) { color = new Color(1f, 0.55f, 0.12f) } : null;
                if (icontint != null)
                {
                    // A plain white texture lets the orange colour alone decide how the runes
                    // look.
                    icontint.mainTexture = Texture2D.whiteTexture;
                }
                Add(runes.sharedMesh, icontint);

                RenderManager.RenderRequest request = new RenderManager.RenderRequest(tmp)
                {
                    Rotation = Quaternion.Euler(-48f, 0f, 0f) * Quaternion.Euler(0f, 20f, 0f),
                    Width = 128,
                    Height = 128,
                    ParticleSimulationTime = -1f,
                    UseCache = false,
                };
                // On an exception the icon is null and the piece is still registered.
                return RenderManager.Instance.Render(request);
            }
            catch (Exception e)
            {
                FeelGoodPlugin.Log.LogWarning("Rune circle icon: " + e.Message);
                return null;
            }
            finally
            {
                // Runs on success and on failure; icontint is the only material this method
                // creates.
                if (tmp != null)
                {
                    UnityEngine.Object.DestroyImmediate(tmp);
                }
                if (icontint != null)
                {
                    UnityEngine.Object.DestroyImmediate(icontint);
                }
            }
        }

        /// <summary>
        /// Counts the circle among the game's portals when the game builds their list, before the world's objects are read.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Awake")]
        private static class CountAsPortal
        {
            private static void Postfix(Game __instance) => __instance.PortalPrefabHash.Add(Hash);
        }

        /// <summary>
        /// Re-applies the configuration when a world starts.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class ApplyOnWorldStart
        {
            private static void Postfix()
            {
                // If ObjectDB is still empty at this point, the guard in ApplyConfig turns this
                // call into a no-op.
                ApplyConfig();
            }
        }

        /// <summary>
        /// Circles pair with circles only, portals with portals: the server's candidates are narrowed to those of the kind being
        /// paired.
        /// </summary>
        [HarmonyPatch(typeof(Game), "FindRandomUnconnectedPortal")]
        private static class CirclesWithCircles
        {
            private static void Prefix(ref List<ZDO> portals, ZDO skip)
            {
                bool circle = skip.GetPrefab() == Hash;
                portals = portals.FindAll(p => (p.GetPrefab() == Hash) == circle);
            }
        }

        /// <summary>
        /// The portal's hover names the circle in the portal's place and tells to stand on it.
        /// </summary>
        [HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
        private static class StandOnItHint
        {
            private static void Postfix(TeleportWorld __instance, ref string __result)
            {
                if (__instance.GetComponent<RuneCircle>() != null)
                {
                    string portal = Localization.instance.Localize("$piece_portal");
                    int at = __result.IndexOf(portal, StringComparison.Ordinal);
                    if (at >= 0)
                    {
                        __result = __result.Remove(at, portal.Length).Insert(at, Lang.T("fg_runecircle"));
                    }
                    __result += "\n" + Lang.T("fg_runecircle_hint");
                }
            }
        }
    }
}
