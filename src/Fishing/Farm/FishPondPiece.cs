/*
 * Registers a hammer-built fish pond by cloning a stone floor once vanilla prefabs are available,
 * stripping its visuals and colliders, and rebuilding it as a round stone basin with water, wall
 * colliders, a separate water-surface collider, snap points and three wear states. The recipe,
 * enable flag and crafting station are read from config at registration. They are pushed again
 * onto the stored Registered prefab on config sync, when any of three settings changes, and at
 * every game start. ApplyConfig returns early until Add has set Registered and ObjectDB holds
 * items. An icon is rendered from the new-state meshes except on headless servers.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using FeelGood.Camp;
using FeelGood.Runes;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace FeelGood.Fishing.Farm;

/// <summary>
///     The buildable fish pond, cloned from a stone floor. Its recipe, toggle and
///     crafting station follow the synced config and are reapplied when it changes.
/// </summary>
public static class FishPondPiece
{
    /// <summary>
    /// Also used in log messages and passed as context to recipe parsing.
    /// </summary>
    public const string Prefab = "fg_fishpond";

    /// <summary>
    /// Setup strips this clone's children and visuals but keeps its Piece and WearNTear components,
    /// which it then reconfigures.
    /// </summary>
    private const string Base = "stone_floor_2x2";

    /// <summary>The registered pond prefab, once it exists.</summary>
    public static GameObject Registered;

    /// <summary>
    /// Only hooks events. The lambdas are never unsubscribed, so calling this twice would apply
    /// config twice per event.
    /// </summary>
    public static void Init()
    {
        PrefabManager.OnVanillaPrefabsAvailable += Add;
        SynchronizationManager.OnConfigurationSynchronized += (_, _) => ApplyConfig();
        FishingCfg.Pond.SettingChanged += (_, _) => ApplyConfig();
        FishingCfg.PondRecipe.SettingChanged += (_, _) => ApplyConfig();
        FishingCfg.PondStation.SettingChanged += (_, _) => ApplyConfig();
    }
    /// <summary>The configured recipe, or the default one when it holds no valid entry.</summary>
    private static List<RequirementConfig> RecipeOf()
    {
        // An empty setting, or one with no entry that parses, falls through to the built-in string
        // below.
        var own = Pieces.ParseRecipe(FishingCfg.PondRecipe.Value, Prefab);
        if (own.Count > 0) return own;
        FeelGoodPlugin.Log.LogWarning($"No valid entry in the recipe of {Prefab}; using the default.");
        // The default never passes through the config, so it is always Stone 20, Wood 6, Resin 4.
        return Pieces.ParseRecipe(FishingCfg.PondDefaultRecipe, Prefab);
    }
    /// <summary>Pushes the recipe, pond toggle and station onto an already built piece.</summary>
    public static void ApplyConfig()
    {
        // Before registration, or before ObjectDB has loaded items, item lookups would fail. The
        // Game.Start patch and later events call this again.
        if (Registered == null || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return;
        try
        {
            var pf = Registered.GetComponent<Piece>();
            // The toggle takes effect in build menus once UpdateAvailablePiecesList runs at the
            // end.
            pf.m_enabled = FishingCfg.Pond.Value;
            var need = new List<Piece.Requirement>();
            foreach (var rc in RecipeOf())
            {
                var item = ObjectDB.instance.GetItemPrefab(rc.Item)?.GetComponent<ItemDrop>();
                // Unknown item names are skipped with a warning, so one bad entry does not drop
                // the rest of the recipe.
                if (item == null) { FeelGoodPlugin.Log.LogWarning($"{Prefab} recipe: unknown item '{rc.Item}'."); continue; }
                need.Add(new Piece.Requirement { m_resItem = item, m_amount = rc.Amount, m_recover = true });
            }
            // If every entry is unknown, the previous m_resources are kept rather than leaving the
            // piece with no cost.
            if (need.Count > 0) pf.m_resources = need.ToArray();
            // A null or blank setting means no station is required. Otherwise the name must
            // resolve to a prefab with a CraftingStation, and an unresolved name keeps the
            // previous station.
            var station = (FishingCfg.PondStation.Value ?? "").Trim();
            if (station.Length == 0) pf.m_craftingStation = null;
            else
            {
                // Before ZNetScene exists, st is null and the warning is logged even for a valid
                // name.
                var st = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(station)?.GetComponent<CraftingStation>() : null;
                if (st != null) pf.m_craftingStation = st;
                else FeelGoodPlugin.Log.LogWarning($"{Prefab}: unknown crafting station '{station}'.");
            }
        }
        catch (Exception e)
        {
            // Failures are logged rather than thrown, so config and sync handlers keep running.
            FeelGoodPlugin.Log.LogWarning($"Could not apply the recipe of {Prefab}: {e.Message}");
        }
        // Runs even after a failure, so the local build menu reflects whatever was applied.
        if (Player.m_localPlayer != null) Player.m_localPlayer.UpdateAvailablePiecesList();
    }
    private static void Add()
    {
        // The finally block unsubscribes this handler, so registration is tried at most once, even
        // when it fails.
        try
        {
            // baseFloor is used only to borrow its material for the pond meshes.
            var baseFloor = PrefabManager.Instance.GetPrefab(Base);
            if (baseFloor == null) { FeelGoodPlugin.Log.LogError("No stone_floor_2x2; no fish pond."); return; }
            var cfg = new PieceConfig
            {
                Name = "$fg_pond", Description = "$fg_pond_desc",
                PieceTable = "Hammer", Category = "Misc",
                CraftingStation = (FishingCfg.PondStation.Value ?? "").Trim()
            };
            foreach (var rc in RecipeOf()) cfg.AddRequirement(rc);
            var cp = new CustomPiece(Prefab, Base, cfg);
            if (cp.PiecePrefab == null) { FeelGoodPlugin.Log.LogError("Cloning " + Base + " failed."); return; }
            Setup(cp.PiecePrefab, baseFloor);
            // A blank station setting is cleared on the built piece so the pond needs no station.
            if (string.IsNullOrWhiteSpace(FishingCfg.PondStation.Value)) cp.Piece.m_craftingStation = null;
            cp.Piece.m_enabled = FishingCfg.Pond.Value;
            // Headless servers skip icon rendering, leaving m_icon as the clone had it.
            if (!GUIManager.IsHeadless()) cp.Piece.m_icon = RenderIcon(cp.PiecePrefab);
            PieceManager.Instance.AddPiece(cp);
            // Set last, so ApplyConfig only ever sees a fully set-up prefab.
            Registered = cp.PiecePrefab;
        }
        catch (Exception e) { FeelGoodPlugin.Log.LogError($"Could not register the fish pond: {e}"); }
        finally { PrefabManager.OnVanillaPrefabsAvailable -= Add; }
    }

    private static void Setup(GameObject prefab, GameObject basePf)
    {
        prefab.transform.localScale = Vector3.one;
        // Walks backwards because DestroyImmediate removes each child at once, shifting the
        // indices of later ones.
        for (var i = prefab.transform.childCount - 1; i >= 0; i--)
            UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
        foreach (var g in prefab.GetComponents<LODGroup>()) UnityEngine.Object.DestroyImmediate(g);
        foreach (var c in prefab.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
        foreach (var r in prefab.GetComponents<Renderer>()) UnityEngine.Object.DestroyImmediate(r);
        foreach (var mf in prefab.GetComponents<MeshFilter>()) UnityEngine.Object.DestroyImmediate(mf);

        // Null is passed when the floor has no renderer.
        PondModel.InitMaterials(basePf.GetComponentInChildren<Renderer>(true)?.sharedMaterial);

        // All three wear states are built up front. Only the new one starts active, and WearNTear
        // swaps them as health drops.
        var sNew = State(prefab.transform, "fg_new", false, false);
        var sWorn = State(prefab.transform, "fg_worn", true, false);
        var sBroken = State(prefab.transform, "fg_broken", false, true);
        sWorn.gameObject.SetActive(false); sBroken.gameObject.SetActive(false);

        // The water.
        var wg = CampUtil.Child(prefab.transform, "fg_water", Vector3.zero, Quaternion.identity);
        var wmf = wg.gameObject.AddComponent<MeshFilter>();
        wmf.sharedMesh = PondModel.WaterDisc();
        var wmr = wg.gameObject.AddComponent<MeshRenderer>();
        wmr.sharedMaterial = PondModel.Water;
        wmr.shadowCastingMode = ShadowCastingMode.Off;

        // Colliders: a ring of wall segments and the floor.
        var col = CampUtil.Child(prefab.transform, "fg_col", Vector3.zero, Quaternion.identity);
        // wr is the radius of the wall ring.
        const float wr = 1.46f;
        const float wallThick = 0.52f;
        const int segs = 14;
        // Each segment spans one fourteenth of the circumference plus 0.06 overlap so neighbours
        // leave no gap: 2π·1.46/14 ≈ 0.655, giving about 0.715.
        var segLen = (2f * Mathf.PI * wr) / segs + 0.06f;
        for (var i = 0; i < segs; i++)
        {
            var ang = i * 360f / segs;
            // Each box is rotated ang degrees about Y and pushed out to radius wr. Its centre sits
            // at 0.235, half its 0.47 height, so it rests on the base.
            var box = CampUtil.Child(col, "wall" + i, Quaternion.Euler(0f, ang, 0f) * new Vector3(0f, 0.235f, wr), Quaternion.Euler(0f, ang, 0f));
            var bc = box.gameObject.AddComponent<BoxCollider>();
            bc.size = new Vector3(segLen, PondModel.WallTop, wallThick);
        }
        var fc = CampUtil.Child(col, "floor", new Vector3(0f, 0f, 0f), Quaternion.identity);
        var fb = fc.gameObject.AddComponent<BoxCollider>();
        fb.size = new Vector3(2.5f, 0.06f, 2.5f);

        // The water's own hit target.
        var water = CampUtil.Child(prefab.transform, "fg_surface", new Vector3(0f, 0.32f, 0f), Quaternion.identity);
        // At 0.32 high, just below the 0.47 wall tops, this 2.108-wide box is separate from the
        // stone colliders and on its own layer.
        water.gameObject.layer = LayerMask.NameToLayer("piece_nonsolid");
        var sc = water.gameObject.AddComponent<BoxCollider>();
        sc.size = new Vector3(2.108f, 0.04f, 2.108f);

        // Snap points.
        foreach (var sp in PondModel.SnapPoints())
        {
            // Snap points are inactive children tagged "snappoint" on the piece's layer,
            // positioned from PondModel.
            var go = new GameObject(sp.Item1) { layer = prefab.layer, tag = "snappoint" };
            go.transform.SetParent(prefab.transform, false);
            go.transform.localPosition = sp.Item2;
            go.SetActive(false);
        }

        // The pond can be rotated, removed and placed off the ground, but not on tilting surfaces.
        // It gives no comfort.
        var piece = prefab.GetComponent<Piece>();
        piece.m_canRotate = true;
        piece.m_canBeRemoved = true;
        piece.m_groundOnly = false;
        piece.m_groundPiece = false;
        piece.m_notOnTiltingSurface = true;
        piece.m_comfort = 0;
        piece.m_isUpgrade = false;
        piece.m_clipEverything = false;
        var wear = prefab.GetComponent<WearNTear>();
        wear.m_new = sNew.gameObject; wear.m_worn = sWorn.gameObject; wear.m_broken = sBroken.gameObject;
        wear.m_materialType = WearNTear.MaterialType.Stone;
        wear.m_noRoofWear = false;
        wear.m_burnable = false;
        wear.m_supports = false;
        // With no auto fragments and an empty fragment root list, no break fragments are produced.
        wear.m_autoCreateFragments = false;
        wear.m_fragmentRoots = [];
        // Centre of mass set at half the wall height.
        wear.m_comOffset = new Vector3(0f, 0.235f, 0f);

        prefab.AddComponent<FishPond>();
        Trample(prefab);
    }

    /// <summary>
    /// Builds one wear state: a child with "stones" and "bed" meshes from PondModel.Build, drawn
    /// with the rune circle's stone and bed materials.
    /// </summary>
    private static Transform State(Transform root, string name, bool worn, bool broken)
    {
        var t = CampUtil.Child(root, name, Vector3.zero, Quaternion.identity);
        var (stones, bed) = PondModel.Build(worn, broken);
        foreach (var (mesh, mat, nm) in new[] { (stones, RuneCircleModel.Stone, "stones"), (bed, RuneCircleModel.Bed, "bed") })
        {
            var s = CampUtil.Child(t, nm, Vector3.zero, Quaternion.identity);
            s.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            s.gameObject.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }
        return t;
    }

    /// <summary>
    ///     Paints the ground under the pond as dirt, taking the fire pit's
    ///     terrain modifier settings as a template.
    /// </summary>
    private static void Trample(GameObject prefab)
    {
        // If the fire pit has no terrain modifier, the pond paints no ground.
        var fire = PrefabManager.Instance.GetPrefab("fire_pit")?.GetComponentInChildren<TerrainModifier>(true);
        if (fire == null) return;
        var m = prefab.AddComponent<TerrainModifier>();
        m.m_playerModifiction = fire.m_playerModifiction;
        m.m_paintHeightCheck = fire.m_paintHeightCheck;
        m.m_sortOrder = fire.m_sortOrder;
        // Only paint is applied: no levelling or smoothing. The 1.92 radius reaches past the 1.46
        // wall ring.
        m.m_level = false;
        m.m_smooth = false;
        m.m_square = false;
        m.m_paintCleared = true;
        m.m_paintType = TerrainModifier.PaintType.Dirt;
        m.m_paintRadius = 1.92f;
    }

    [HarmonyPatch(typeof(Game), "Start")]
    private static class ApplyOnWorldStart
    {
        /// <summary>
        /// Reapplies config on every game start, when ObjectDB may have items that earlier triggers
        /// lacked.
        /// </summary>
        private static void Postfix()
        {
            ApplyConfig();
        }
    }

    private static Sprite RenderIcon(GameObject prefab)
    {
        // Declared before the local function so Add can parent each mesh object to it.
        GameObject tmp = null;
        void Add(Mesh mesh, Material m, Color tint)
        {
            var c = new GameObject(mesh.name);
            c.transform.SetParent(tmp.transform, false);
            c.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mat = m;
            // Only tinted entries get a material copy. White ones use the material passed in.
            if (tint != Color.white && m != null)
            {
                mat = new Material(m);
                mat.color = tint;
            }
            c.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }
        try
        {
            tmp = new GameObject("fg_pond_icon");
            // The icon shows the new-state meshes plus a water disc drawn with the bed material
            // tinted blue.
            foreach (var mf in prefab.transform.Find("fg_new").GetComponentsInChildren<MeshFilter>(true))
                Add(mf.sharedMesh, CampMats.IconTwin(mf.GetComponent<MeshRenderer>().sharedMaterial), Color.white);
            Add(PondModel.WaterDisc(), CampMats.IconTwin(RuneCircleModel.Bed), new Color(0.35f, 0.55f, 0.7f));
            // Tilts the view 40 degrees and turns it 20 degrees.
            var rot = Quaternion.Euler(-40f, 0f, 0f) * Quaternion.Euler(0f, 20f, 0f);
            // UseCache is off, so a 128×128 image is drawn fresh. On any exception the icon is
            // null, and tmp is destroyed in every path.
            return RenderManager.Instance.Render(new RenderManager.RenderRequest(tmp) { Rotation = rot, Width = 128, Height = 128, ParticleSimulationTime = -1f, UseCache = false });
        }
        catch (Exception e) { FeelGoodPlugin.Log.LogWarning("Fish pond icon: " + e.Message); return null; }
        finally { if (tmp != null) UnityEngine.Object.DestroyImmediate(tmp); }
    }
}
