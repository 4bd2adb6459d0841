// The stand-in game's content that the mod names: the vanilla prefabs it clones or looks up (the
// items of its recipes, the stations, the bases of its items and pieces, the parts its models are
// rebuilt from), each with the components the mod reads. They sit under an inactive holder, as
// prefabs do, so no Awake runs on them.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Build is the only entry point. The other methods are helpers it calls in a fixed order, so each
/// step finds earlier prefabs in s_made by name. They share the holder, box mesh, material and icon
/// texture that Build sets first.
/// </summary>
static class Content
{
    /// <summary>
    /// Splits on spaces and drops empty entries, so a doubled or trailing space where two literals
    /// meet adds no name; "Wood  Stone " gives ["Wood", "Stone"].
    /// </summary>
    static string[] Names(string list) => list.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);

    // Items by kind. Materials also stand for the raw foods and the trophies and gems the calm
    // posts take as model parts.
    static readonly string[] Materials = Names(
        "Wood Stone Flint Resin LeatherScraps DeerHide TrollHide LoxPelt WolfPelt ScaleHide Feathers Honey GreydwarfEye " +
        "BoneFragments FineWood RoundLog ElderBark YggdrasilWood Iron BlackMetal BlackMarble LinenThread FreezeGland WolfFang " +
        "Needle Carapace Sap Eitr SurtlingCore Obsidian Crystal BlackCore Bloodbag Entrails Chitin NeckTail RoyalJelly SealBlubber " +
        "FishRaw Onion Turnip Carrot Blueberries Raspberry Cloudberry Lingonberry Vineberry Mushroom MushroomYellow MushroomMagecap " +
        "MushroomJotunPuffs MushroomSmokePuff Thistle Barley BarleyFlour OatFlour Kale Fiddleheadfern WolfMeat BugMeat AsksvinMeat " +
        "TrophyBoar TrophyDeer TrophyGreydwarf TrophySkeleton TrophyWolf TrophyLox TrophyHatchling TrophyDvergr TrophySeeker");
    /// <summary>
    /// Foods are Misc items stacking to 10; Build gives each the same health, stamina, regen and
    /// burn time.
    /// </summary>
    static readonly string[] Foods = Names(
        "WolfMeatSkewer DeerStew CarrotSoup Sausages TurnipStew SmokedFish OnionSoup FishCooked FishSoup FishWraps Bread " +
        "MisthareSupreme SeekerAspic FierySvinstew ScorchingMedley SizzlingBerryBroth SmokedMooseMeat Pancakes");
    /// <summary>
    /// Every arrow gets the ammo type "$ammo_arrows", the same string the bow is given, which is
    /// what pairs them.
    /// </summary>
    static readonly string[] Arrows = Names("ArrowWood ArrowFlint ArrowIron ArrowBronze ArrowNeedle ArrowObsidian ArrowCarapace ArrowCharred");
    /// <summary>
    /// Order matters: fish i is given bait Baits[i % Baits.Length], so reordering this list changes
    /// which bait catches which fish.
    /// </summary>
    static readonly string[] Baits = Names(
        "FishingBait FishingBaitForest FishingBaitSwamp FishingBaitCave FishingBaitPlains FishingBaitOcean FishingBaitMistlands " +
        "FishingBaitAshlands FishingBaitDeepNorth");
    /// <summary>
    /// Twelve fish against nine baits wrap around: Fish10 (index 9) takes FishingBait, Fish11 takes
    /// FishingBaitForest and Fish12 takes FishingBaitSwamp.
    /// </summary>
    static readonly string[] Fish = Names("Fish1 Fish2 Fish3 Fish4_cave Fish5 Fish6 Fish7 Fish8 Fish9 Fish10 Fish11 Fish12");
    /// <summary>
    /// Each gear item stacks to 1 and weighs 2; only the two-handed entry uses durability and gets
    /// an "attach" child, the rest "attach_skin".
    /// </summary>
    static readonly (string name, ItemDrop.ItemData.ItemType type)[] Gear =
    {
        ("HelmetLeather", ItemDrop.ItemData.ItemType.Helmet), ("ArmorLeatherChest", ItemDrop.ItemData.ItemType.Chest),
        ("ArmorLeatherLegs", ItemDrop.ItemData.ItemType.Legs), ("CapeDeerHide", ItemDrop.ItemData.ItemType.Shoulder),
        ("BeltStrength", ItemDrop.ItemData.ItemType.Utility), ("TrinketBronzeHealth", ItemDrop.ItemData.ItemType.Trinket),
        ("PickaxeAntler", ItemDrop.ItemData.ItemType.TwoHandedWeapon),
        ("ArmorBronzeChest", ItemDrop.ItemData.ItemType.Chest), ("CapeLinen", ItemDrop.ItemData.ItemType.Shoulder),
    };

    // Pieces with their model's size: the stations, the bases and model parts of the posts,
    // quivers, pond and rune circle.
    static readonly (string name, float w, float h, float d)[] Pieces =
    {
        ("piece_workbench", 2f, 1f, 1f), ("forge", 2f, 1.5f, 1.5f), ("blackforge", 2f, 2f, 1.5f),
        ("piece_cauldron", 1f, 0.8f, 1f), ("piece_preptable", 1.5f, 1f, 0.8f),
        ("wood_pole2", 0.2f, 2f, 0.2f), ("wood_pole", 0.2f, 1f, 0.2f), ("wood_pole_log", 0.3f, 2f, 0.3f),
        ("darkwood_pole", 0.2f, 2f, 0.2f), ("woodiron_pole", 0.25f, 2f, 0.25f), ("stave_pole_2m", 0.2f, 2f, 0.2f),
        ("stave_deco_pole_2m", 0.15f, 2f, 0.15f), ("piece_dvergr_pole", 0.25f, 2f, 0.25f),
        ("stone_pillar", 0.5f, 2f, 0.5f), ("stone_pile", 1f, 0.6f, 1f), ("stone_wall_1x1", 1f, 1f, 0.5f),
        ("blackmarble_column_1", 0.6f, 2f, 0.6f), ("stone_floor_2x2", 2f, 0.5f, 2f), ("piece_bathtub", 2f, 0.8f, 1.4f),
        ("piece_chest_wood", 1f, 0.7f, 0.6f), ("piece_chest", 1.2f, 0.8f, 0.7f), ("piece_chest_private", 1f, 0.8f, 0.6f),
        ("piece_chest_blackmetal", 1.4f, 0.9f, 0.8f), ("bed", 1.2f, 0.5f, 2.2f), ("fire_pit", 1.5f, 0.4f, 1.5f),
        ("ArmorStand", 0.8f, 2f, 0.6f), ("portal_wood", 3f, 3.5f, 0.6f),
    };

    // The runestones the obelisks take their slab from: world objects, not pieces.
    static readonly string[] Runestones = Names("Runestone_Meadows Runestone_Boars Runestone_Mountains Runestone_Swamps Runestone_Plains");

    /// <summary>
    /// The parent for every prefab; set by Build before any helper runs, so calling a helper before
    /// Build has no holder to attach to.
    /// </summary>
    static Transform s_holder;
    /// <summary>
    /// Prefabs by name. Prefab overwrites an entry with the same name, and later lookups such as
    /// s_made["Wood"] need that prefab to have been made earlier in Build.
    /// </summary>
    static readonly Dictionary<string, GameObject> s_made = new Dictionary<string, GameObject>();
    /// <summary>
    /// The one cube mesh every model child shares, scaled per model.
    /// </summary>
    static Mesh s_box;
    static Material s_mat;
    /// <summary>
    /// The single 4×4 texture every icon sprite is cut from.
    /// </summary>
    static Texture2D s_iconTex;

    /// <summary>
    /// Localization keys (without the "$") mapped to English words, filled by Token and Special.
    /// </summary>
    public static Dictionary<string, string> Words = new Dictionary<string, string>();

    // Makes every prefab under the holder; gives all prefabs and the item prefabs among them.
    public static void Build(Transform holder, List<GameObject> prefabs, List<GameObject> items)
    {
        s_holder = holder;
        // Clearing both tables lets a second Build, for a new world, start without the previous
        // world's prefabs or words.
        s_made.Clear();
        Words.Clear();
        s_box = BoxMesh();
        s_mat = new Material(Shader.Find("Custom/Piece")) { name = "piece_mat" };
        s_mat.SetColor("_Color", Color.white);
        s_mat.SetTexture("_MainTex", new Texture2D(4, 4) { name = "piece_tex" });
        s_iconTex = new Texture2D(4, 4) { name = "icons" };

        // Materials come first: Piece makes each piece cost one Wood, and every fish drops
        // Feathers, both looked up in s_made.
        foreach (string n in Materials) Item(n, ItemDrop.ItemData.ItemType.Misc, 50, 1f);
        foreach (string n in Foods)
        {
            var s = Item(n, ItemDrop.ItemData.ItemType.Misc, 10, 1f);
            s.m_food = 30f; s.m_foodStamina = 20f; s.m_foodRegen = 2f; s.m_foodBurnTime = 1200f;
        }
        foreach (string n in Arrows) Item(n, ItemDrop.ItemData.ItemType.Ammo, 100, 0.1f).m_ammoType = "$ammo_arrows";
        foreach (string n in Baits) Item(n, ItemDrop.ItemData.ItemType.Ammo, 100, 0.1f).m_ammoType = "$item_fishingbait";
        foreach (var (n, type) in Gear)
        {
            // Only the two-handed pickaxe uses durability; the assignment sets false for every
            // other gear type.
            Item(n, type, 1, 2f).m_useDurability = type == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            // The worn model: a tool is held ("attach"), clothes go on the body ("attach_skin").
            Child(s_made[n], type == ItemDrop.ItemData.ItemType.TwoHandedWeapon ? "attach" : "attach_skin", Vector3.zero);
        }
        // The deer hide cape comes in two variants, an icon each.
        var cape = s_made["CapeDeerHide"].GetComponent<ItemDrop>().m_itemData.m_shared;
        // A second sprite cut from the shared texture; the first icon stays the one Item made, so
        // m_icons ends with two entries.
        var capeIcon = Sprite.Create(s_iconTex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        capeIcon.name = "CapeDeerHide_1";
        cape.m_icons = new[] { cape.m_icons[0], capeIcon };
        // The bow shoots arrows and costs stamina while drawn.
        var bow = Item("Bow", ItemDrop.ItemData.ItemType.Bow, 1, 1f);
        bow.m_ammoType = "$ammo_arrows";
        bow.m_skillType = Skills.SkillType.Bows;
        bow.m_attack.m_drawStaminaDrain = 10f;
        var rod = Item("FishingRod", ItemDrop.ItemData.ItemType.Bow, 1, 1f);
        rod.m_ammoType = "$item_fishingbait";
        rod.m_skillType = Skills.SkillType.Fishing;
        // The rod's model in the hand ends in its tip; its attack casts the float.
        Child(Child(s_made["FishingRod"], "attach", Vector3.zero), "_RodTop", new Vector3(0f, 0.6f, 1.4f));
        // The float has no ItemDrop, so it lands in the prefab list but not in the item list.
        GameObject bobber = Prefab("FishingRodFloat", "item");
        bobber.AddComponent<ZNetView>();
        bobber.AddComponent<Rigidbody>();
        bobber.AddComponent<FishingFloat>();
        // A new Attack replaces the whole attack object, so the projectile is the only attack
        // setting the rod carries.
        rod.m_attack = new Attack { m_attackProjectile = bobber };
        for (int i = 0; i < Fish.Length; i++)
        {
            Item(Fish[i], ItemDrop.ItemData.ItemType.Misc, 1, 2f).m_maxQuality = 5;
            GameObject go = s_made[Fish[i]];
            // global:: is needed because the Fish name array of this class hides the Fish
            // component type.
            var fish = go.AddComponent<global::Fish>();
            fish.m_name = "$animal_" + Fish[i].ToLowerInvariant();
            // Picking up the fish yields its own item prefab.
            fish.m_pickupItem = go;
            fish.m_extraDrops.m_drops.Add(new DropTable.DropData { m_item = s_made["Feathers"], m_stackMin = 1, m_stackMax = 1, m_weight = 1f });
            // With a drop chance of 0.1, the single feather drops about one catch in ten.
            fish.m_extraDrops.m_dropChance = 0.1f;
            fish.m_baits.Add(new global::Fish.BaitSetting { m_bait = s_made[Baits[i % Baits.Length]].GetComponent<ItemDrop>(), m_chance = 1f });
        }

        // Pieces follow the items, because each one's build cost looks up the Wood prefab.
        foreach (var (n, w, h, d) in Pieces) Piece(n, new Vector3(w, h, d));
        foreach (string n in Runestones)
        {
            // Runestones get no Piece component and sit on the static_solid layer, so the hammer
            // table below never lists them.
            GameObject go = Prefab(n, "static_solid");
            go.AddComponent<ZNetView>();
            Model(go, "model", new Vector3(1f, 3f, 0.4f));
        }
        // Special adds components to pieces made just above and reads them from s_made by name, so
        // it has to run after the Pieces loop.
        Special();

        // The hammer builds with a table of the vanilla pieces.
        GameObject table = new GameObject("_HammerPieceTable");
        table.transform.SetParent(holder, false);
        PieceTable hammerTable = table.AddComponent<PieceTable>();
        hammerTable.m_skill = Skills.SkillType.None;
        // The table lists the entries of Pieces in array order; the runestones and the grave are
        // not in it.
        foreach (var p in Pieces) hammerTable.m_pieces.Add(s_made[p.name]);
        var hammer = Item("Hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f);
        hammer.m_buildPieces = hammerTable;
        hammer.m_useDurability = true;

        // Every object made through Prefab goes to the prefab list; only those with an ItemDrop
        // also go to the item list, which leaves out pieces, runestones, the float and the grave.
        prefabs.AddRange(s_made.Values);
        items.AddRange(s_made.Values.Where(go => go.GetComponent<ItemDrop>() != null));
    }

    static GameObject Prefab(string name, string layer)
    {
        // The new object is parented to the inactive holder, so none of the components added later
        // run Awake here.
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(s_holder, false);
        s_made[name] = go;
        return go;
    }

    // A model child: a box mesh of the size, standing on the object's origin, with a collider.
    static MeshRenderer Model(GameObject parent, string child, Vector3 size)
    {
        var go = new GameObject(child) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        go.transform.localScale = size;
        go.transform.localPosition = new Vector3(0f, size.y * 0.5f, 0f);
        go.AddComponent<MeshFilter>().sharedMesh = s_box;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterials = new[] { s_mat };
        // A BoxCollider added over a mesh fits the mesh's bounds, the unit cube, so the scale
        // sizes the collider along with the model.
        go.AddComponent<BoxCollider>();
        return r;
    }

    /// <summary>
    /// Returns the shared item data so callers can chain further settings onto it.
    /// </summary>
    static ItemDrop.ItemData.SharedData Item(string name, ItemDrop.ItemData.ItemType type, int stack, float weight)
    {
        GameObject go = Prefab(name, "item");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        var drop = go.AddComponent<ItemDrop>();
        Model(go, "model", new Vector3(0.3f, 0.2f, 0.3f));
        var icon = Sprite.Create(s_iconTex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        icon.name = name;
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = Token("item_", name);
        // The description key is the name key plus "_description"; only the name gets an English
        // word.
        s.m_description = s.m_name + "_description";
        s.m_itemType = type;
        s.m_icons = new[] { icon };
        s.m_maxStackSize = stack;
        s.m_weight = weight;
        return s;
    }

    static Piece Piece(string name, Vector3 size)
    {
        GameObject go = Prefab(name, "piece");
        go.AddComponent<ZNetView>();
        var piece = go.AddComponent<Piece>();
        piece.m_name = Token("piece_", name);
        piece.m_description = piece.m_name + "_description";
        piece.m_icon = Sprite.Create(s_iconTex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        // Every piece costs one Wood; this needs the Wood prefab already in s_made.
        piece.m_resources = new[] { new global::Piece.Requirement { m_resItem = s_made["Wood"].GetComponent<ItemDrop>(), m_amount = 1 } };
        var wear = go.AddComponent<WearNTear>();
        // The model child is named "new"; the portal setup in Special finds its renderer by that
        // name.
        wear.m_new = Model(go, "new", size).gameObject;
        return piece;
    }

    // The pieces whose own component the mod reads.
    static void Special()
    {
        foreach (string n in Names("piece_workbench forge blackforge piece_cauldron piece_preptable"))
            s_made[n].AddComponent<CraftingStation>().m_name = "$piece_" + n.Replace("piece_", "");
        foreach (string n in Names("piece_chest_wood piece_chest piece_chest_private piece_chest_blackmetal"))
            s_made[n].AddComponent<Container>().m_name = "$piece_chest";

        GameObject bed = s_made["bed"];
        bed.GetComponent<Piece>().m_comfort = 1;
        bed.GetComponent<Piece>().m_comfortGroup = global::Piece.ComfortGroup.Bed;
        // The bed's spawn point sits 0.5 up and 1.2 along the bed from its origin.
        bed.AddComponent<Bed>().m_spawnPoint = Child(bed, "spawnpoint", new Vector3(0f, 0.5f, 1.2f)).transform;

        GameObject fire = s_made["fire_pit"];
        fire.GetComponent<Piece>().m_comfort = 1;
        fire.AddComponent<Fireplace>();
        Child(fire, "_TerrainModifier", Vector3.zero).AddComponent<TerrainModifier>();
        var heat = Child(fire, "FireArea", Vector3.zero);
        heat.AddComponent<SphereCollider>().isTrigger = true;
        // A trigger sphere marks the heat area around the fire pit.
        heat.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;

        GameObject stand = s_made["ArmorStand"];
        var armor = stand.AddComponent<ArmorStand>();
        armor.m_poseAnimator = Child(stand, "pose", Vector3.zero).AddComponent<Animator>();
        armor.m_startPose = 0;
        // Poses start at 0, out of three.
        armor.m_poseCount = 3;
        var support = new ArmorStand.ArmorStandSupport();
        support.m_supports.Add(Model(stand, "support", new Vector3(0.1f, 0.5f, 0.1f)).gameObject);
        armor.m_supports.Add(support);
        Child(stand, "slot_helmet", new Vector3(0f, 1.8f, 0f)).AddComponent<Switch>();
        Child(stand, "body", Vector3.zero).AddComponent<VisEquipment>();

        // The hot tub's water, which the pond takes its water material from.
        var water = new Material(Shader.Find("Custom/Water")) { name = "water_mat" };
        // The water child gets its own material in place of the shared piece material that Model
        // set.
        Model(s_made["piece_bathtub"], "water", new Vector3(1.8f, 0.05f, 1.2f)).sharedMaterials = new[] { water };

        GameObject portal = s_made["portal_wood"];
        // This word is added under its own key; it is separate from the key Token makes for
        // portal_wood.
        Words["piece_portal"] = "Portal";
        var tp = portal.AddComponent<TeleportWorld>();
        tp.m_model = portal.transform.Find("new").GetComponent<MeshRenderer>();
        tp.m_proximityRoot = Child(portal, "proximity", new Vector3(0f, 1.5f, 0f)).transform;
        tp.m_target_found = Child(portal, "TargetFound", new Vector3(0f, 1.5f, 0f)).AddComponent<EffectFade>();
        // The target-found effect starts hidden.
        tp.m_target_found.gameObject.SetActive(false);
        var playerBase = Child(portal, "PlayerBase", Vector3.zero);
        // The player-base area sits on the character_trigger layer as a five-metre trigger sphere.
        playerBase.layer = LayerMask.NameToLayer("character_trigger");
        var area = playerBase.AddComponent<SphereCollider>();
        area.isTrigger = true;
        area.radius = 5f;
        playerBase.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;

        // The player's grave, which takes the dead player's items.
        GameObject grave = Prefab("Player_tombstone", "Default");
        grave.AddComponent<ZNetView>();
        grave.AddComponent<Container>();
        grave.AddComponent<TombStone>();
    }

    /// <summary>
    /// An empty child on the parent's layer at a local position, used for attach points and effect
    /// holders.
    /// </summary>
    static GameObject Child(GameObject parent, string name, Vector3 at)
    {
        var go = new GameObject(name) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = at;
        return go;
    }

    // "$item_deerhide" for DeerHide, with its English word "Deer hide".
    static string Token(string prefix, string name)
    {
        string key = prefix + name.ToLowerInvariant();
        var word = new System.Text.StringBuilder();
        foreach (char c in name.Replace("piece_", "").Replace('_', ' '))
            word.Append(char.IsUpper(c) && word.Length > 0 && word[word.Length - 1] != ' ' ? " " + char.ToLowerInvariant(c) : c.ToString());
        // Capitalises the first letter, turning "wood pole2" into "Wood pole2".
        word[0] = char.ToUpperInvariant(word[0]);
        Words[key] = word.ToString();
        return "$" + key;
    }

    // A unit cube centred on the origin, four corners and two triangles a face, with UVs.
    static Mesh BoxMesh()
    {
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        for (int axis = 0; axis < 3; axis++)
            for (int sign = -1; sign <= 1; sign += 2)
            {
                Vector3 n = Vector3.zero; n[axis] = sign;
                Vector3 u = Vector3.zero; u[(axis + 1) % 3] = 1f;
                // v is n × u; for axis 0, sign +1, n = (1,0,0) and u = (0,1,0), so v = (0,0,1).
                Vector3 v = Vector3.Cross(n, u);
                // b is the index of this face's first vertex; the triangles below refer to its
                // four corners.
                int b = verts.Count;
                for (int k = 0; k < 4; k++)
                {
                    // Bit 0 of k picks the side along u and bit 1 the side along v; k = 3 on the
                    // +x face is the corner (0.5, 0.5, 0.5) with UV (1, 1).
                    float su = (k & 1) == 0 ? -0.5f : 0.5f, sv = (k & 2) == 0 ? -0.5f : 0.5f;
                    verts.Add(n * 0.5f + u * su + v * sv);
                    uvs.Add(new Vector2(su + 0.5f, sv + 0.5f));
                }
                // Two triangles per face split the quad along the diagonal from corner 1 to corner
                // 2.
                tris.AddRange(new[] { b, b + 2, b + 1, b + 1, b + 2, b + 3 });
            }
        var mesh = new Mesh { name = "box" };
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        return mesh;
    }
}
