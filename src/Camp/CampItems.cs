/*
 * Builds each tent kind twice from cloned game prefabs: a bundle item cloned from the hammer and a
 * piece cloned from the bed, each given its own model, colliders and icon. Registration runs once,
 * when vanilla prefabs become available; each bundle is a tool whose build table holds only its
 * own piece, and placing that piece costs the bundle, which dismantling returns. ApplyConfig then
 * writes the configured recipe, station, level and on/off switch into the game's recipes; it runs
 * after registration, on every settings change or sync, and again at world start, and returns at
 * once while the object database is empty.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FeelGood.Camp;

/// <summary>
/// Registers the tents and the awning with Jotunn: for each kind a rolled-up bundle
/// item, crafted from the configured recipe, and the piece that bundle builds.
/// </summary>
public static class CampItems
{
    private const string ItemBase = "Hammer";
    private const string PieceBase = "bed";

    /// <summary>
    /// Indexed by TentKind.Index and filled by AddOne; a slot stays null when its kind failed to
    /// register.
    /// </summary>
    private static readonly GameObject[] _items = new GameObject[TentKind.All.Length];
    private static readonly GameObject[] _pieces = new GameObject[TentKind.All.Length];

    /// <summary>The rolled-up bundle for kind i.</summary>
    public static GameObject ItemPrefab(int i)
    {
        // An index out of range gives null instead of throwing, the same as an unregistered kind.
        return i >= 0 && i < _items.Length ? _items[i] : null;
    }

    /// <summary>The built piece for kind i.</summary>
    public static GameObject PiecePrefab(int i)
    {
        return i >= 0 && i < _pieces.Length ? _pieces[i] : null;
    }

    public static bool IsCampItem(ItemDrop.ItemData item)
    {
        // A null item or one without shared data is not a camp item; otherwise the match is by the
        // shared name alone.
        return item?.m_shared != null && TentKind.ByItemName(item.m_shared.m_name) != null;
    }

    public static void Init()
    {
        // Add removes itself from this event when it finishes, so registration runs once even if
        // it throws.
        PrefabManager.OnVanillaPrefabsAvailable += Add;

        // Any change that can alter a recipe reapplies every kind, not only the one whose setting
        // changed.
        SynchronizationManager.OnConfigurationSynchronized += (_, _) => ApplyConfig();
        Cfg.Camp.SettingChanged += (_, _) => ApplyConfig();
        for (int i = 0; i < TentKind.All.Length; i++)
        {
            Cfg.CampRecipe[i].SettingChanged += (_, _) => ApplyConfig();
            Cfg.CampStation[i].SettingChanged += (_, _) => ApplyConfig();
            Cfg.CampStationLevel[i].SettingChanged += (_, _) => ApplyConfig();
        }
    }

    /// <summary>
    /// The parsed recipe for a kind, falling back to the default when the setting has
    /// nothing usable in it, so a typo can never leave somebody with no way to craft it.
    /// </summary>
    private static List<RequirementConfig> RecipeOf(int i)
    {
        List<RequirementConfig> list = Pieces.ParseRecipe(Cfg.CampRecipe[i].Value, TentKind.All[i].Item);
        // If the default recipe also parses to nothing, the empty list is returned and the callers
        // add no requirements.
        if (list.Count > 0)
        {
            return list;
        }
        FeelGoodPlugin.Log.LogWarning("No valid entry in the recipe of " + TentKind.All[i].Item + "; using the default.");
        return Pieces.ParseRecipe(TentKind.All[i].DefaultRecipe, TentKind.All[i].Item);
    }

    /// <summary>
    /// Applies the configured recipe, crafting station, station level and on/off switch
    /// to each kind's recipe, and backs each piece with its own item.
    /// </summary>
    public static void ApplyConfig()
    {
        // Settings can change or sync before a world is loaded; with no items there is nothing to
        // write into yet, and the Game.Start patch runs this again.
        if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0)
        {
            return;
        }
        foreach (TentKind k in TentKind.All)
        {
            int i = k.Index;
            // Each kind has its own try, so one kind that throws leaves the others applied.
            try
            {
                // Placing a piece uses up its item, and dismantling gives it back.
                ItemDrop mat = ObjectDB.instance.GetItemPrefab(k.Item)?.GetComponent<ItemDrop>();
                Piece piece = _pieces[i] != null ? _pieces[i].GetComponent<Piece>() : null;
                // This runs even when the recipe below is missing, so the piece keeps costing its
                // bundle.
                if (piece != null && mat != null)
                {
                    // Replaced by a single requirement on each call, so repeated calls never stack
                    // it.
                    piece.m_resources = new[] { new Piece.Requirement
                    {
                        m_resItem = mat,
                        m_amount = 1,
                        m_recover = true,
                    } };
                }

                // Recipes are matched by the item prefab's name, which is the kind's item name
                // registered in AddOne.
                Recipe recipe = ObjectDB.instance.m_recipes.Find(x => x != null && x.m_item != null && x.m_item.name == k.Item);
                if (recipe == null)
                {
                    continue;
                }

                List<Piece.Requirement> recipeList = new List<Piece.Requirement>();
                // Each entry's item name is resolved to a prefab in the object database.
                foreach (RequirementConfig rq in RecipeOf(i))
                {
                    ItemDrop res = ObjectDB.instance.GetItemPrefab(rq.Item)?.GetComponent<ItemDrop>();
                    // An unknown name drops only that entry; the rest of the recipe still applies.
                    if (res == null)
                    {
                        FeelGoodPlugin.Log.LogWarning(k.Item + " recipe: unknown item '" + rq.Item + "'.");
                        continue;
                    }
                    recipeList.Add(new Piece.Requirement { m_resItem = res, m_amount = rq.Amount, m_recover = true });
                }
                // When no entry resolves, the recipe keeps the requirements it already had rather
                // than becoming free.
                if (recipeList.Count > 0)
                {
                    recipe.m_resources = recipeList.ToArray();
                }

                string station = (Cfg.CampStation[i].Value ?? "").Trim();
                // An empty or blank setting clears the station.
                if (station.Length == 0)
                {
                    recipe.m_craftingStation = null;
                }
                else
                {
                    CraftingStation cs = null;
                    // The scene is searched first, then Jotunn's prefab registry, so a prefab
                    // missing from the scene can still be found.
                    if (ZNetScene.instance != null)
                    {
                        cs = ZNetScene.instance.GetPrefab(station)?.GetComponent<CraftingStation>();
                    }
                    if (cs == null)
                    {
                        cs = PrefabManager.Instance.GetPrefab(station)?.GetComponent<CraftingStation>();
                    }
                    if (cs != null)
                    {
                        recipe.m_craftingStation = cs;
                    }
                    else
                    {
                        // An unknown station name is only logged; the recipe keeps its previous
                        // station.
                        FeelGoodPlugin.Log.LogWarning(k.Item + ": unknown crafting station '" + station + "'.");
                    }
                }

                // Levels below one are raised to one: a setting of 0 or -2 gives level 1.
                recipe.m_minStationLevel = Mathf.Max(1, Cfg.CampStationLevel[i].Value);
                // The switch only enables or disables this recipe; the registered prefabs are not
                // touched.
                recipe.m_enabled = Cfg.Camp.Value;
            }
            catch (System.Exception ex)
            {
                FeelGoodPlugin.Log.LogWarning("Could not apply the recipe of " + k.Item + ": " + ex.Message);
            }
        }
    }

    private static void Add()
    {
        try
        {
            // The shared materials must exist before AddOne builds any model that uses them, such
            // as the rope on the bundle.
            CampMats.Init();
            foreach (TentKind k in TentKind.All)
            {
                AddOne(k);
            }
            // This returns at once if the object database is still empty at this point.
            ApplyConfig();
        }
        catch (System.Exception ex)
        {
            FeelGoodPlugin.Log.LogError("Could not register the tents: " + ex);
        }
        finally
        {
            // Runs whether or not registration succeeded, so a failure is not retried on a later
            // event.
            PrefabManager.OnVanillaPrefabsAvailable -= Add;
        }
    }

    private static void AddOne(TentKind k)
    {
        // Without both clone sources this kind gets neither a piece nor a bundle.
        if (PrefabManager.Instance.GetPrefab(ItemBase) == null || PrefabManager.Instance.GetPrefab(PieceBase) == null)
        {
            FeelGoodPlugin.Log.LogError("No " + ItemBase + " or " + PieceBase + "; no " + k.Item + ".");
            return;
        }

        // With no graphics no models are built and no icon is rendered; colliders, points and
        // components are still added.
        bool headless = GUIManager.IsHeadless();

        // Each kind gets its own build table, from which nothing can be removed, and only this
        // kind's piece is added to it.
        CustomPieceTable table = new CustomPieceTable(k.Table, new PieceTableConfig { CanRemovePieces = false });
        PieceManager.Instance.AddPieceTable(table);
        table.PieceTable.m_canRemoveFeasts = false;
        table.PieceTable.m_skill = Skills.SkillType.None;

        PieceConfig pieceConfig = new PieceConfig
        {
            Name = "$" + k.Item,
            Description = "$" + k.Item + "_desc",
            PieceTable = k.Table,
            Category = "Misc",
            CraftingStation = "",
        };
        // The piece costs its own item, which dismantling returns.
        pieceConfig.AddRequirement(new RequirementConfig(k.Item, 1, 0, true));

        // If the clone fails, return before the bundle is made, so the kind gets neither.
        CustomPiece piece = new CustomPiece(k.Piece, PieceBase, pieceConfig);
        if (piece.PiecePrefab == null)
        {
            FeelGoodPlugin.Log.LogError("Cloning " + PieceBase + " failed; no " + k.Piece + ".");
            return;
        }
        GameObject pf = piece.PiecePrefab;
        SetupPiece(pf, k, headless);
        // Placement needs no station, whatever the cloned bed needed.
        piece.Piece.m_craftingStation = null;
        if (!headless)
        {
            // The icon rendered here also becomes the bundle's icon below.
            piece.Piece.m_icon = RenderIcon(k);
        }
        PieceManager.Instance.AddPiece(piece);
        // Stored before the item is made, so if the item clone fails the piece slot is filled
        // while the item slot stays null.
        _pieces[k.Index] = pf;

        // Station and level follow the same rules as ApplyConfig: a trimmed name and a level of at
        // least one.
        ItemConfig itemConfig = new ItemConfig
        {
            Name = "$" + k.Item,
            Description = "$" + k.Item + "_desc",
            CraftingStation = (Cfg.CampStation[k.Index].Value ?? "").Trim(),
            MinStationLevel = Mathf.Max(1, Cfg.CampStationLevel[k.Index].Value),
            Amount = 1,
        };
        foreach (RequirementConfig rq in RecipeOf(k.Index))
        {
            itemConfig.AddRequirement(rq);
        }
        CustomItem customItem = new CustomItem(k.Item, ItemBase, itemConfig);
        if (customItem.ItemPrefab == null)
        {
            FeelGoodPlugin.Log.LogError("Cloning " + ItemBase + " failed; no " + k.Item + ".");
            return;
        }

        GameObject ip = customItem.ItemPrefab;
        SetupItem(ip, k, headless);

        ItemDrop.ItemData.SharedData shared = customItem.ItemDrop.m_itemData.m_shared;
        // Setting the build table makes the bundle act as a building tool for its one piece.
        shared.m_buildPieces = table.PieceTable;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
        shared.m_weight = k.Weight;
        // One per stack, one quality level and no durability, so each bundle stands for one tent.
        shared.m_maxStackSize = 1;
        shared.m_maxQuality = 1;
        shared.m_useDurability = false;
        shared.m_canBeReparied = false;
        shared.m_teleportable = true;

        // Clear what the cloned item carried over.
        shared.m_value = 0;
        shared.m_setStatusEffect = null;
        shared.m_equipStatusEffect = null;
        if (!headless)
        {
            Sprite icon = piece.Piece.m_icon;
            if (icon != null)
            {
                // When rendering failed the icon is null and the bundle keeps the icons of the
                // cloned item.
                shared.m_icons = new[] { icon };
            }
        }

        ItemManager.Instance.AddItem(customItem);
        _items[k.Index] = ip;
    }

    // ---------------------------------------------------------------------
    // The piece
    // ---------------------------------------------------------------------

    private static void SetupPiece(GameObject pf, TentKind k, bool headless)
    {
        // The bed's root scale is reset so the model is built at its true size.
        pf.transform.localScale = Vector3.one;

        // The clone's LOD groups would swap our model out at a distance.
        foreach (LODGroup lod in pf.GetComponents<LODGroup>())
        {
            Object.DestroyImmediate(lod);
        }

        // The clone's own colliders and model on the root go too; DestroyChildren
        // below only clears the children.
        foreach (Collider c in pf.GetComponents<Collider>())
        {
            Object.DestroyImmediate(c);
        }
        foreach (Renderer r in pf.GetComponents<Renderer>())
        {
            Object.DestroyImmediate(r);
        }
        foreach (MeshFilter m in pf.GetComponents<MeshFilter>())
        {
            Object.DestroyImmediate(m);
        }
        CampUtil.DestroyChildren(pf.transform);

        Transform newTf = CampUtil.Child(pf.transform, "fg_new", Vector3.zero);
        Transform brokenTf = CampUtil.Child(pf.transform, "fg_broken", Vector3.zero);
        if (!headless)
        {
            TentModel.Build(newTf, k, broken: false, icon: false);
            TentModel.Build(brokenTf, k, broken: true, icon: false);
        }

        // CampRopes is added even with no graphics, and only to the intact model.
        newTf.gameObject.AddComponent<CampRopes>().KindIndex = k.Index;

        // Two models, and a WearNTear that switches between them; the broken one starts hidden.
        brokenTf.gameObject.SetActive(false);

        // Colliders and points are built from the kind even with no graphics, under the piece
        // root.
        TentModel.Colliders(pf.transform, k);
        TentModel.Points(pf.transform, k);

        AddSnapPoints(pf, k);

        // Every built part sits on the piece's own layer.
        CampUtil.SetLayer(newTf.gameObject, pf.layer);
        CampUtil.SetLayer(brokenTf.gameObject, pf.layer);
        // This expects TentModel.Colliders to have made an fg_col child; each of its direct
        // children gets the piece layer.
        foreach (Transform child in pf.transform.Find("fg_col"))
        {
            child.gameObject.layer = pf.layer;
        }

        Piece piece = pf.GetComponent<Piece>();
        piece.m_canRotate = true;
        piece.m_canBeRemoved = true;
        piece.m_clipEverything = true;
        piece.m_clipGround = true;
        piece.m_groundOnly = false;
        piece.m_groundPiece = false;
        piece.m_noInWater = true;
        piece.m_noClipping = false;
        piece.m_isUpgrade = false;
        piece.m_allowedInDungeons = false;
        piece.m_comfort = k.Comfort;
        // Only real tents count toward the bed comfort group; the awning's comfort belongs to no
        // group.
        piece.m_comfortGroup = k.Awning ? Piece.ComfortGroup.None : Piece.ComfortGroup.Bed;
        piece.m_category = Piece.PieceCategory.Misc;

        WearNTear w = pf.GetComponent<WearNTear>();
        // New and worn share the intact model, so wear shows no separate stage until the piece
        // breaks.
        w.m_new = newTf.gameObject;
        w.m_worn = newTf.gameObject;
        w.m_broken = brokenTf.gameObject;
        w.m_fragmentRoots = null;
        w.m_noRoofWear = false;
        // The piece takes no damage for lacking support and gives no support to others.
        w.m_noSupportWear = true;
        w.m_burnable = false;
        w.m_supports = false;
        w.m_materialType = WearNTear.MaterialType.Wood;

        if (!k.Awning)
        {
            AddTrampledGround(pf, k);
        }

        // The cloned bed's Bed component is removed for the awning and kept, or added, for tents.
        Bed bed = pf.GetComponent<Bed>();
        if (k.Awning)
        {
            // Seats, not a bed.
            if (bed != null)
            {
                Object.DestroyImmediate(bed);
            }
            pf.AddComponent<Awning>().KindIndex = k.Index;
        }
        else
        {
            if (bed == null)
            {
                bed = pf.AddComponent<Bed>();
            }
            // Find returns null when there is no fg_stand_0 child, leaving the bed with no spawn
            // point.
            bed.m_spawnPoint = pf.transform.Find("fg_stand_0");
            pf.AddComponent<Tent>().KindIndex = k.Index;
        }
    }

    /// <summary>
    /// Paints the ground under a built tent as cleared dirt, taking the modifier
    /// settings from fire_pit where it has one.
    /// </summary>
    private static void AddTrampledGround(GameObject pf, TentKind k)
    {
        TerrainModifier fire = PrefabManager.Instance.GetPrefab("fire_pit")?.GetComponentInChildren<TerrainModifier>(true);
        TerrainModifier t = pf.AddComponent<TerrainModifier>();
        if (fire != null)
        {
            // Only these settings are copied; the shape and paint settings below are set here
            // unconditionally.
            t.m_sortOrder = fire.m_sortOrder;
            t.m_useTerrainCompiler = fire.m_useTerrainCompiler;
            t.m_playerModifiction = fire.m_playerModifiction;
            t.m_paintHeightCheck = fire.m_paintHeightCheck;
            t.m_paintStrength = fire.m_paintStrength;
        }
        else
        {
            FeelGoodPlugin.Log.LogWarning("Camp: no terrain modifier on fire_pit to copy; using defaults.");
        }
        t.m_level = false;
        t.m_smooth = false;
        t.m_square = false;
        t.m_paintCleared = true;
        t.m_paintType = TerrainModifier.PaintType.Dirt;
        // Half the footprint's diagonal, and a little more.
        t.m_paintRadius = Mathf.Sqrt((k.W * k.W) + (k.L * k.L)) * 0.5f + 0.1f;
    }

    /// <summary>
    /// Snap points at the four corners of the footprint, at the bottom and at the top.
    /// </summary>
    private static void AddSnapPoints(GameObject pf, TentKind k)
    {
        // Corners sit at plus and minus the footprint's x and y, its y becoming local z, listed
        // round the rectangle from c0 to c3.
        Vector2 fp = TentModel.Footprint(k);
        // The top point sits at k.Front for the awning and at k.Hr for a tent.
        float top = k.Awning ? k.Front : k.Hr;
        (string id, Vector3 p)[] snaps =
        {
            ("snap_c0", new Vector3(-fp.x, 0f, -fp.y)),
            ("snap_c1", new Vector3(fp.x, 0f, -fp.y)),
            ("snap_c2", new Vector3( fp.x, 0f,  fp.y)),
            ("snap_c3", new Vector3(-fp.x, 0f,  fp.y)),
            ("snap_bottom", Vector3.zero),
            ("snap_top", new Vector3(0f, top, 0f)),
        };
        foreach ((string id, Vector3 v) in snaps)
        {
            // Each snap point is an empty, inactive child tagged snappoint on the piece's layer.
            GameObject pt = new GameObject(id) { layer = pf.layer, tag = "snappoint" };
            pt.transform.SetParent(pf.transform, false);
            pt.transform.localPosition = v;
            pt.SetActive(false);
        }
    }

    // ---------------------------------------------------------------------
    // The bundle and its icon
    // ---------------------------------------------------------------------

    private static void SetupItem(GameObject pf, TentKind k, bool headless)
    {
        // The layer is read before the children are replaced, and every new part is put on it.
        int layer = pf.layer;

        foreach (Collider c in pf.GetComponents<Collider>())
        {
            Object.DestroyImmediate(c);
        }

        CampUtil.DestroyChildren(pf.transform);
        Transform model = CampUtil.Child(pf.transform, "model", Vector3.zero);
        if (!headless)
        {
            Bundle(model, k, 1f, false);
        }
        CampUtil.SetLayer(model.gameObject, layer);

        BoxCollider col = pf.AddComponent<BoxCollider>();
        // Centred at 0.17 with a height of 0.34, the box runs from the ground up to 0.34.
        col.center = new Vector3(0f, 0.17f, 0f);
        col.size = new Vector3(1.25f, 0.34f, 0.4f);

        // The smaller bundle as it is held in the hand; hidden on the prefab.
        Transform attach = CampUtil.Child(pf.transform, "attach", Vector3.zero);
        if (!headless)
        {
            // Turned a quarter round y and lowered slightly, at 0.62 of full size.
            Transform b = CampUtil.Child(attach, "bundle", new Vector3(0f, -0.06f, 0f), Quaternion.Euler(0f, 90f, 0f));
            Bundle(b, k, 0.62f, false);
        }
        CampUtil.SetLayer(attach.gameObject, layer);
        attach.gameObject.SetActive(false);
    }

    /// <summary>
    /// The rolled-up bundle. Cloth and rope are cylinders end to end, laid along x,
    /// since that is how a roll sits on the ground; two poles lie on top.
    /// </summary>
    internal static void Bundle(Transform parent, TentKind k, float scale, bool icon)
    {
        MeshSet set = new MeshSet();
        // Kind index 2 gets a fatter, longer roll: at full scale radius 0.17 and length 1.0,
        // against 0.14 and 0.85 for the others; the held bundle scales these by 0.62, giving
        // 0.0868 and 0.527 for the smaller kinds.
        float r = (k.Index == 2 ? 0.17f : 0.14f) * scale;
        float length = (k.Index == 2 ? 1.0f : 0.85f) * scale;
        // The axis runs at height r, so the roll rests on y = 0.
        Vector3 c = new Vector3(0f, r, 0f);
        set.Of(k.Cloth).Rod(c - Vector3.right * length * 0.5f, c + Vector3.right * length * 0.5f, r, r, 14, 2f, 1.1f, true);
        foreach (float o in new[] { -0.28f, 0.28f })
        {
            // Two rope rings, each 0.06 wide at full scale, sit 0.28 of the length either side of
            // centre and are 0.008 larger in radius than the cloth so they show over it.
            Vector3 ring = c + Vector3.right * o * length;
            set.Of(CampMats.Rope).Rod(ring - Vector3.right * 0.03f * scale, ring + Vector3.right * 0.03f * scale, r + 0.008f * scale, r + 0.008f * scale, 14, 1f, 4f, true);
        }
        if (!k.Awning && k.Hw > 0f)
        {
            // A trim-coloured cap on one end.
            set.Of(k.Trim).Rod(c + Vector3.right * length * 0.5f, c + Vector3.right * (length * 0.5f + 0.01f), r * 0.98f, r * 0.98f, 14, 1f, 1f, true);
        }
        // Pole radius; the poles sit at height r * 1.65 + s, at z of plus and minus 0.55 r, and
        // run 1.44 times the roll's length, past both ends.
        float s = 0.025f * scale;
        foreach (float z in new[] { -r * 0.55f, r * 0.55f })
        {
            set.Of(CampMats.Pine).Rod(new Vector3(-length * 0.72f, r * 1.65f + s, z), new Vector3(length * 0.72f, r * 1.65f + s, z), s, s, 8, 1f, 0.6f, true);
        }
        // Everything collected above is emitted under one child named after the kind's item.
        set.Emit(parent, k.Item + "_bundle", icon);
    }

    /// <summary>
    /// Renders the build-menu icon of a kind, once, when it is registered.
    /// </summary>
    private static Sprite RenderIcon(TentKind k)
    {
        GameObject go = null;
        try
        {
            go = new GameObject("fg_camp_icon");
            // A throwaway model built in icon mode, destroyed in finally whether or not rendering
            // succeeds.
            TentModel.Build(go.transform, k, false, icon: true);
            // Renders a fresh 128 by 128 image without the render cache, turned 215 degrees about
            // y and then tilted 16 degrees about x.
            return RenderManager.Instance.Render(new RenderManager.RenderRequest(go)
            {
                Rotation = Quaternion.Euler(16f, 0f, 0f) * Quaternion.Euler(0f, 215f, 0f),
                Width = 128,
                Height = 128,
                ParticleSimulationTime = -1f,
                UseCache = false,
            });
        }
        catch (System.Exception ex)
        {
            FeelGoodPlugin.Log.LogWarning("Camp icon failed: " + ex.Message);
            // A null icon leaves the piece without one, and the bundle keeps its cloned icons.
            return null;
        }
        finally
        {
            if (go != null)
            {
                Object.DestroyImmediate(go);
            }
        }
    }

    /// <summary>
    /// Applies the recipes again when a world starts, once the game's object and
    /// prefab databases are in place.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    private static class ApplyOnWorldStart
    {
        private static void Postfix()
        {
            // Earlier calls may have returned on an empty object database; this one runs after
            // Game.Start has returned.
            CampItems.ApplyConfig();
        }
    }
}
