// Stand-in for the game's Player and PlayerController: the local player, what it knows (materials,
// recipes, pieces, stations, biomes), building (selected piece, placement ghost, placing), crafting
// station, food, sleep and attaching, hotbar, saving, and messages to the HUD.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// The player's own input: it turns pressed keys into the player's controls.
public class PlayerController : MonoBehaviour
{
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, NoBuildZone }
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
    }

    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();
    public static bool m_enableAutoPickup = true;
    public static int s_animatorTagCutscene = "cutscene".GetStableHashCode();

    public long m_playerID;
    public string m_playerName = "";
    public bool m_isLoading;
    public bool m_godMode;
    public bool m_noPlacementCost;
    public bool m_teleporting;
    public float m_teleportTimer;
    public bool m_sleeping;
    public bool m_crouching;
    public bool m_intro;
    public bool m_inBed;
    public bool m_attachedToShip;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset;
    public string m_attachAnimation = "";
    public Vector3 m_lookDir = Vector3.forward;
    public float m_lookPitch;
    public float m_maxAirAltitude = -10000f;
    public float m_maxPlaceDistance = 5f;
    public float m_maxInteractDistance = 5f;
    public int m_placeRayMask;
    public int m_interactMask;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public bool m_placementGhostValid;
    public int m_placeRotation;
    public float m_placeRotationDegrees = 22.5f;
    public int m_manualSnapPoint = -1;
    public float m_placePressedTime = -1000f;
    public float m_lastToolUseTime;
    public PieceTable m_buildPieces;
    public CraftingStation m_currentStation;
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public HashSet<string> m_knownBiome = new HashSet<string>();
    public HashSet<string> m_shownTutorials = new HashSet<string>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public List<Food> m_foods = new List<Food>();
    public int m_maxFoods = 3;
    public string m_guardianPower = "";
    public StatusEffect m_guardianSE;
    public GameObject m_tombstone;
    public Attack m_currentAttack;
    public int m_currentAnimHash;

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        if (m_placeRayMask == 0) m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
        if (m_interactMask == 0) m_interactMask = LayerMask.GetMask("Default", "static_solid", "piece", "item", "vehicle");
        m_inventory.m_onChanged = OnInventoryChanged;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        // A distant teleport (fade, load, fade) lasts a second here, the area being always ready.
        if (m_teleporting && (m_teleportTimer += Time.deltaTime) >= 1f) m_teleporting = false;
        if (this != m_localPlayer || m_dead) return;
        if (InBed() && !m_sleeping && EnvMan.CanSleep()) SetSleeping(true);
        UpdatePlacement(TakeInput(), Time.deltaTime);
        for (int i = m_foods.Count - 1; i >= 0; i--)
            if ((m_foods[i].m_time -= Time.deltaTime) <= 0f) m_foods.RemoveAt(i);
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDist = maxRange;
        foreach (var p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestDist) { bestDist = d; best = p; }
        }
        return best;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("playerID", playerID);
            m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
        }
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public override bool IsPlayer() => true;
    public override bool IsTeleporting() => m_teleporting;

    // Portals take a player only when every carried item may go through them.
    public bool IsTeleportable()
    {
        if (m_noPlacementCost) return true;
        foreach (var item in m_inventory.GetAllItems())
            if (!item.m_shared.m_teleportable) return false;
        return true;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public bool TakeInput() => !InventoryGui.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible()
        && !Minimap.IsOpen() && !StoreGui.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus());

    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public bool NoCostCheat() => m_noPlacementCost;

    public void SetNoPlacementCost(bool value)
    {
        m_noPlacementCost = value;
        UpdateAvailablePiecesList();
    }

    public void SetIntro(bool intro) => m_intro = intro;
    public bool InIntro() => m_intro;
    public bool InCutscene() => m_currentAnimHash == s_animatorTagCutscene || InIntro() || m_sleeping;
    public int GetCurrentAnimHash() => m_currentAnimHash;

    // Waking up rests the player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSleeping(bool sleep)
    {
        if (m_sleeping && !sleep) m_seman.AddStatusEffect(SEMan.s_statusEffectRested, true);
        m_sleeping = sleep;
    }
    public bool IsWet() => m_seman.HaveStatusEffect(SEMan.s_statusEffectWet);

    // ---- looking, moving, hovering

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude <= 0f) return;
        m_lookDir = dir.normalized;
        var flat = new Vector3(dir.x, 0f, dir.z);
        if (flat.sqrMagnitude > 0f) m_lookYaw = Quaternion.LookRotation(flat.normalized);
        m_lookPitch = -Mathf.Asin(Mathf.Clamp(m_lookDir.y, -1f, 1f)) * Mathf.Rad2Deg;
    }

    public void UpdateEyeRotation()
    {
        transform.rotation = m_lookYaw;
        if (m_eye != null) m_eye.rotation = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f);
    }

    /// <summary>
    /// Only the move direction, run, block, crouch and the two attack presses take effect in this
    /// stub; jump, dodge, auto-run and the attack-hold flags are ignored, whereas in the game they
    /// make the player jump, dodge, keep running and hold attacks.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = m_lookYaw * movedir;
        m_run = run;
        m_blocking = block || blockHold;
        m_crouching = crouch;
        if (attack) StartAttack(null, false);
        if (secondaryAttack) StartAttack(null, true);
    }

    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);

    Vector3 EyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;
    Vector3 EyeDir() => m_eye != null ? m_eye.forward : m_lookDir;

    public GameObject GetHoverObject()
    {
        if (!Physics.Raycast(EyePoint(), EyeDir(), out var hit, m_maxInteractDistance, m_interactMask)) return null;
        var go = hit.collider.gameObject;
        var hover = go.GetComponentInParent<Hoverable>() as Component;
        if (hover == null) hover = go.GetComponentInParent<Interactable>() as Component;
        return hover != null ? hover.gameObject : go;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        var target = go != null ? go.GetComponentInParent<Interactable>() : null;
        return target != null && target.Interact(this, hold, alt);
    }

    public void TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (distantTeleport) { m_teleporting = true; m_teleportTimer = 0f; }
        transform.position = pos;
        transform.rotation = rot;
        if (m_body != null) m_body.position = pos;
        m_lookYaw = rot;
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsAttached()) return false;
        var weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        var attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null) return false;
        m_currentAttack = attack.Clone();
        m_lastToolUseTime = Time.time;
        return m_currentAttack.Start(this, weapon);
    }

    public override void Damage(HitData hit)
    {
        if (!m_godMode) base.Damage(hit);
    }

    // Worn gear comes off, then every item goes into the grave.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        m_dead = true;
        UnequipAllItems();
        if (m_tombstone != null)
        {
            var grave = Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
            var box = grave.GetComponent<Container>();
            if (box != null) box.GetInventory().MoveInventoryToGrave(m_inventory);
            var stone = grave.GetComponent<TombStone>();
            if (stone != null) stone.Setup(m_playerName, m_playerID);
        }
        m_foods.Clear();
    }

    // ---- attaching and beds

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached) return;
        m_attached = true;
        m_attachPoint = attachPoint;
        m_inBed = isBed;
        m_attachedToShip = onShip;
        m_attachAnimation = attachAnimation;
        m_detachOffset = detachOffset;
        if (hideWeapons) HideHandItems();
        transform.position = attachPoint.position;
        transform.rotation = attachPoint.rotation;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint != null) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = false;
        m_attachPoint = null;
        m_inBed = false;
        m_attachedToShip = false;
        SetSleeping(false);
        ShowHandItems();
    }

    public override bool IsAttached() => m_attached;
    public bool IsAttachedToShip() => m_attached && m_attachedToShip;
    public Transform GetAttachPoint() => m_attachPoint;
    public bool InBed() => m_attached && m_inBed;
    /// <summary>
    /// Always false in this stub; the game reports whether the player is riding a saddled mount.
    /// </summary>
    public bool IsRiding() => false;
    public bool IsCrouching() => m_crouching;
    /// <summary>
    /// Always null in this stub; the game returns the ship the player is standing on.
    /// </summary>
    public Ship GetStandingOnShip() => null;

    // Comfort: one for the player, plus the best piece of each comfort group within reach.
    public int GetComfortLevel() => ComfortAt(transform.position);

    public static int ComfortAt(Vector3 position)
    {
        var pieces = new List<Piece>();
        Piece.GetAllComfortPiecesInRadius(position, 10f, pieces);
        var best = new Dictionary<Piece.ComfortGroup, int>();
        int loose = 0;
        foreach (var p in pieces)
        {
            if (p.m_comfortGroup == Piece.ComfortGroup.None) { loose += p.m_comfort; continue; }
            best.TryGetValue(p.m_comfortGroup, out int b);
            if (p.m_comfort > b) best[p.m_comfortGroup] = p.m_comfort;
        }
        foreach (var v in best.Values) loose += v;
        return 1 + loose;
    }

    // ---- food

    public List<Food> GetFoods() => m_foods;
    public void ClearFood() => m_foods.Clear();

    /// <summary>
    /// This stub refuses any food with the same name as one already eaten until it runs out, while
    /// the game lets the player eat it again once its remaining time is low.
    /// </summary>
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f) return false;
        foreach (var f in m_foods)
            if (f.m_item.m_shared.m_name == item.m_shared.m_name) return false;
        if (m_foods.Count >= m_maxFoods) return false;
        m_foods.Add(new Food { m_item = item.Clone(), m_time = item.m_shared.m_foodBurnTime });
        Game.instance?.GetPlayerProfile()?.IncrementStatFoodEaten(item.m_shared.m_name);
        return true;
    }

    // ---- guardian power

    public void SetGuardianPower(string name)
    {
        m_guardianPower = name;
        m_guardianSE = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) : null;
        Game.instance?.IncrementPlayerStat(PlayerStatType.SetGuardianPower);
    }

    // ---- knowledge

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (m_knownMaterial.Add(item.m_shared.m_name)) UpdateKnownRecipesList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownBiome(BiomeSector biome)
    {
        m_knownBiome.Add(biome.GetName(false));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownLocationName(string label)
    {
        m_shownTutorials.Add(label);
    }

    public void AddKnownStation(CraftingStation station)
    {
        int level = station.GetLevel();
        if (!m_knownStations.TryGetValue(station.m_name, out int known) || known < level)
            m_knownStations[station.m_name] = level;
    }

    // What the player carries becomes known.
    public void OnInventoryChanged()
    {
        if (m_isLoading) return;
        foreach (var item in m_inventory.GetAllItems().ToArray())
            if (!m_knownMaterial.Contains(item.m_shared.m_name)) AddKnownItem(item);
        UpdateKnownRecipesList();
    }

    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool KnowsStation(CraftingStation station) => station == null || m_knownStations.ContainsKey(station.m_name);

    // A recipe or piece becomes known once every material it takes is known and its station is.
    public void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance != null)
            foreach (var r in ObjectDB.instance.m_recipes)
                if (r != null && r.m_enabled && r.m_item != null && !m_knownRecipes.Contains(r.m_item.m_itemData.m_shared.m_name)
                    && HaveRequirements(r, true, 0, 1))
                    m_knownRecipes.Add(r.m_item.m_itemData.m_shared.m_name);
        foreach (var table in BuildTables())
            foreach (var go in table.m_pieces)
            {
                var piece = go != null ? go.GetComponent<Piece>() : null;
                if (piece != null && piece.m_enabled && !m_knownRecipes.Contains(piece.m_name)
                    && KnowsStation(piece.m_craftingStation) && MaterialsKnown(piece.m_resources))
                    m_knownRecipes.Add(piece.m_name);
            }
        UpdateAvailablePiecesList();
    }

    List<PieceTable> BuildTables()
    {
        var tables = new List<PieceTable>();
        foreach (var it in m_inventory.m_inventory)
            if (it.m_shared.m_buildPieces != null && !tables.Contains(it.m_shared.m_buildPieces)) tables.Add(it.m_shared.m_buildPieces);
        if (m_buildPieces != null && !tables.Contains(m_buildPieces)) tables.Add(m_buildPieces);
        return tables;
    }

    bool MaterialsKnown(Piece.Requirement[] resources)
    {
        foreach (var req in resources)
            if (req.m_resItem != null && !m_knownMaterial.Contains(req.m_resItem.m_itemData.m_shared.m_name)) return false;
        return true;
    }

    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null) m_buildPieces.UpdateAvailable(m_knownRecipes, this, m_noPlacementCost);
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation != null)
        {
            if (mode == RequirementMode.IsKnown || mode == RequirementMode.CanAlmostBuild)
            {
                if (!KnowsStation(piece.m_craftingStation)) return false;
            }
            else if (!m_noPlacementCost && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position))
                return false;
        }
        if (m_noPlacementCost) return true;
        foreach (var req in piece.m_resources)
        {
            if (req.m_resItem == null || req.m_amount <= 0) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown) { if (!m_knownMaterial.Contains(name)) return false; }
            else if (mode == RequirementMode.CanAlmostBuild) { if (m_inventory.CountItems(name) <= 0) return false; }
            else if (m_inventory.CountItems(name) < req.m_amount) return false;
        }
        return true;
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (discover)
            return KnowsStation(recipe.m_craftingStation) && MaterialsKnown(recipe.m_resources);
        if (m_noPlacementCost) return true;
        foreach (var req in recipe.m_resources)
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(qualityLevel) * amount)
                return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var req in requirements)
            if (req.m_resItem != null && req.GetAmount(qualityLevel) > 0)
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel) * multiplier, itemQuality);
    }

    // ---- crafting station

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCraftingStation(CraftingStation station)
    {
        if (m_currentStation == station) return;
        if (station != null) AddKnownStation(station);
        m_currentStation = station;
        UpdateKnownRecipesList();
    }

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    // ---- building

    public bool InPlaceMode() => m_buildPieces != null;
    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;

    public bool SetSelectedPiece(Piece piece)
    {
        if (m_buildPieces == null || !m_buildPieces.SetSelected(piece)) return false;
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        return true;
    }

    /// <summary>
    /// Both arguments are ignored in this stub: it reads no place, remove or rotate input and only
    /// keeps the ghost up to date, which the game does along with handling that input.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode())
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            m_placementGhost = null;
            return;
        }
        UpdatePlacementGhost(false);
    }

    // The ghost, on the ghost layer, stands where the player looks at the ground, within reach.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        var selected = GetSelectedPiece();
        if (m_placementGhost == null && selected != null)
        {
            ZNetView.m_forceDisableInit = true;
            try { m_placementGhost = Instantiate(selected.gameObject); }
            finally { ZNetView.m_forceDisableInit = false; }
            m_placementGhost.name = selected.gameObject.name;
            foreach (var part in m_placementGhost.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = LayerMask.NameToLayer("ghost");
        }
        if (m_placementGhost == null) { m_placementStatus = PlacementStatus.Invalid; return; }
        // This stub checks only that the ray hits something and that the point is outside a
        // no-build area; it does no snapping and ignores the piece's placement flags, such as
        // ground-only or no-in-water, which the game checks.
        if (Physics.Raycast(EyePoint(), EyeDir(), out var hit, m_maxPlaceDistance, m_placeRayMask))
        {
            m_placementGhost.transform.position = hit.point;
            m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_placeRotation * m_placeRotationDegrees, 0f);
            m_placementStatus = PrivateArea.CheckAccess(hit.point, 0f, flashGuardStone, false) ? PlacementStatus.Valid : PlacementStatus.NoBuildZone;
        }
        else m_placementStatus = PlacementStatus.Invalid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    public void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (m_placementGhost == null || m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, !m_noPlacementCost);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool useCost)
    {
        var go = Instantiate(piece.gameObject, pos, rot);
        go.GetComponent<Piece>()?.SetCreator(m_playerID);
        piece.m_placeEffect?.Create(pos, rot, go.transform);
        if (useCost) ConsumeResources(piece.m_resources, 0);
        if (doAttack) m_lastToolUseTime = Time.time;
        Game.instance?.IncrementPlayerStat(PlayerStatType.Builds);
        Game.instance?.GetPlayerProfile()?.IncrementStatBuildPiecePlaced(Utils.GetPrefabName(piece.gameObject));
    }

    // ---- skills, hotbar, saving

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSkillLevelup(Skills.SkillType skill, float level)
    {
        Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skill.ToString().ToLowerInvariant() + ": " + (int)level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        var item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    /// <summary>
    /// This stub writes no version number and fewer fields than the game's save, so the data is
    /// only readable by Load here, which must read the fields in exactly this order.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_maxHealth);
        pkg.Write(m_health);
        pkg.Write(m_guardianPower ?? "");
        WriteSet(pkg, m_knownRecipes);
        WriteSet(pkg, m_knownMaterial);
        WriteSet(pkg, m_shownTutorials);
        WriteSet(pkg, m_knownBiome);
        pkg.Write(m_knownStations.Count);
        foreach (var kv in m_knownStations) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_customData.Count);
        foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        m_inventory.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        m_isLoading = true;
        UnequipAllItems();
        m_maxHealth = pkg.ReadSingle();
        m_health = pkg.ReadSingle();
        m_guardianPower = pkg.ReadString();
        ReadSet(pkg, m_knownRecipes);
        ReadSet(pkg, m_knownMaterial);
        ReadSet(pkg, m_shownTutorials);
        ReadSet(pkg, m_knownBiome);
        m_knownStations.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_knownStations[pkg.ReadString()] = pkg.ReadInt();
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_inventory.Load(pkg);
        EquipInventoryItems();
        m_isLoading = false;
        UpdateKnownRecipesList();
    }

    static void WriteSet(ZPackage pkg, HashSet<string> set)
    {
        pkg.Write(set.Count);
        foreach (var s in set) pkg.Write(s);
    }

    static void ReadSet(ZPackage pkg, HashSet<string> set)
    {
        set.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) set.Add(pkg.ReadString());
    }

    // Puts on again what the inventory marks as worn, after loading.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipInventoryItems()
    {
        foreach (var it in m_inventory.GetAllItems().ToArray())
            if (it.m_equipped) { it.m_equipped = false; EquipItem(it, false); }
    }

    /// <summary>
    /// Empty in this stub; the game removes the item's pending equip or unequip action.
    /// </summary>
    public void RemoveEquipAction(ItemDrop.ItemData item) { }

    // The tool in hand gives the build menu its pieces.
    public override void SetupEquipment()
    {
        m_buildPieces = m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
        base.SetupEquipment();
    }
}
