// Stand-in for the game's InventoryGui: the inventory screen with the player's grid, an opened
// container's grid, dragging items between cells, and the crafting panel (the recipe list of the
// current station, the selected recipe's costs, crafting and upgrading). Without a screen made for
// it, Awake builds a plain widget tree with the parts the mod reads.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public class RecipeDataPair
    {
        public Recipe Recipe;
        public ItemDrop.ItemData ItemData;
        public GameObject InterfaceElement;
        public bool CanCraft;
    }

    public static InventoryGui instance;

    public Animator m_animator;
    public RectTransform m_player;
    public InventoryGrid m_playerGrid;
    public TMP_Text m_weight;
    public RectTransform m_container;
    public InventoryGrid m_containerGrid;
    public Container m_currentContainer;
    public RectTransform m_crafting;
    public TMP_Text m_craftingStationName;
    public TMP_Text m_recipeName;
    public TMP_Text m_recipeDecription;
    public GameObject[] m_recipeRequirementList;
    public Button m_craftButton;
    public Scrollbar m_recipeListScroll;
    public GameObject m_recipeElementPrefab;
    public RectTransform m_recipeEnsureVisible;
    public RectTransform m_recipeListRoot;
    public float m_recipeListSpace = 30f;
    public float m_recipeListBaseSize = 300f;
    public EffectList m_moveItemEffects = new EffectList();
    public float m_craftDuration = 2f;

    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public RecipeDataPair m_selectedRecipe;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_craftVariant;
    public float m_craftTimer = -1f;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public int m_hiddenFrames = 9999;
    public int m_activeGroup = 1;
    public bool m_upgradeTab;

    public int ActiveGroup => m_activeGroup;

    public void Awake()
    {
        instance = this;
        if (m_animator == null) BuildDefault();
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_container.gameObject.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_animator.GetBool("visible");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead()) return;
        m_animator.SetBool("visible", true);
        m_hiddenFrames = 0;
        m_currentContainer = container;
        m_container.gameObject.SetActive(container != null);
        SetActiveGroup(activeGroup, false);
        UpdateInventory(player);
        UpdateCraftingPanel(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_animator.GetBool("visible")) return;
        m_animator.SetBool("visible", false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
        m_craftTimer = -1f;
        SetupDragItem(null, null, 1);
    }

    /// <summary>
    /// Only stores the index and ignores playSound; the game clamps the index to its UI groups,
    /// activates the matching group and can play a sound.
    /// </summary>
    public void SetActiveGroup(int index, bool playSound) => m_activeGroup = index;

    // Each frame while shown: closing keys, the grids, gamepad recipe choice and crafting progress.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!m_animator.GetBool("visible")) { m_hiddenFrames++; return; }
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead()) { Hide(); return; }
        if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonB")
            || (m_currentContainer != null && ZInput.GetButtonDown("Use")))
        {
            Hide();
            return;
        }
        UpdateInventory(player);
        UpdateRecipeGamepadInput();
        if (m_craftTimer >= 0f)
        {
            m_craftTimer += Time.deltaTime;
            if (m_craftTimer >= m_craftDuration)
            {
                m_craftTimer = -1f;
                DoCrafting(player);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Player player)
    {
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        // The carry limit is fixed at 300 here; the game shows the player's own maximum carry
        // weight, which gear and effects can raise.
        m_weight.text = Mathf.CeilToInt(player.GetInventory().GetTotalWeight()) + "/" + 300;
    }

    // Gamepad up and down move the recipe selection.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeGamepadInput()
    {
        if (m_activeGroup != 1 || !ZInput.IsGamepadActive() || m_availableRecipes.Count == 0) return;
        int step = (ZInput.GetButtonDown("JoyLStickDown") || ZInput.GetButtonDown("JoyDPadDown") ? 1 : 0)
                 - (ZInput.GetButtonDown("JoyLStickUp") || ZInput.GetButtonDown("JoyDPadUp") ? 1 : 0);
        if (step == 0) return;
        int i = Mathf.Clamp(m_availableRecipes.IndexOf(m_selectedRecipe) + step, 0, m_availableRecipes.Count - 1);
        SetRecipe(m_availableRecipes[i]);
    }

    // The recipes of the current station (none: those without a station) that the player knows,
    // and upgrades of carried items made there.
    public void UpdateCraftingPanel(bool focusView = false)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        var station = player.GetCurrentCraftingStation();
        m_craftingStationName.text = Localization.instance.Localize(station != null ? station.m_name : "$hud_crafting");
        var recipes = new List<Recipe>();
        if (ObjectDB.instance != null)
            foreach (var r in ObjectDB.instance.m_recipes)
                if (r != null && r.m_enabled && r.m_item != null && AtStation(r, station)
                    && (player.NoCostCheat() || player.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name)))
                    recipes.Add(r);
        UpdateRecipeList(recipes);
        SetRecipe(m_availableRecipes.Find(p => m_selectedRecipe != null && p.Recipe == m_selectedRecipe.Recipe && p.ItemData == m_selectedRecipe.ItemData)
                  ?? (m_availableRecipes.Count > 0 ? m_availableRecipes[0] : null));
    }

    static bool AtStation(Recipe r, CraftingStation station) =>
        r.m_craftingStation == null ? station == null
        : station != null && station.m_name == r.m_craftingStation.m_name && station.GetLevel() >= r.m_minStationLevel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (var pair in m_availableRecipes) if (pair.InterfaceElement != null) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        var player = Player.m_localPlayer;
        foreach (var r in recipes)
        {
            if (!m_upgradeTab)
            {
                AddRecipeToList(player, r, null);
                continue;
            }
            foreach (var item in player.GetInventory().GetAllItems())
                if (item.m_shared.m_name == r.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                    AddRecipeToList(player, r, item);
        }
        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(m_recipeListBaseSize, m_availableRecipes.Count * m_recipeListSpace));
    }

    void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData upgrade)
    {
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        var pair = new RecipeDataPair { Recipe = recipe, ItemData = upgrade, CanCraft = player.HaveRequirements(recipe, false, quality) };
        var row = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
        row.SetActive(true);
        ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, m_availableRecipes.Count * -m_recipeListSpace);
        var data = upgrade ?? recipe.m_item.m_itemData;
        row.transform.Find("icon").GetComponent<Image>().sprite = data.GetIcon();
        var name = row.transform.Find("name").GetComponent<TMP_Text>();
        name.text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) + (recipe.m_amount > 1 ? " x" + recipe.m_amount : "");
        name.color = pair.CanCraft ? Color.white : Color.grey;
        var bar = row.transform.Find("Durability").GetComponent<GuiBar>();
        bool hurt = upgrade != null && upgrade.m_shared.m_useDurability && upgrade.m_durability < upgrade.GetMaxDurability();
        bar.gameObject.SetActive(hurt);
        if (hurt) bar.SetValue(upgrade.GetDurabilityPercentage());
        var level = row.transform.Find("QualityLevel").GetComponent<TMP_Text>();
        level.gameObject.SetActive(upgrade != null);
        level.text = quality.ToString();
        row.transform.Find("selected").gameObject.SetActive(false);
        row.GetComponent<Button>().onClick.AddListener(() => SetRecipe(pair));
        pair.InterfaceElement = row;
        m_availableRecipes.Add(pair);
    }

    // Two tabs: recipes to craft, and carried items to upgrade.
    public void OnTabCraftPressed()
    {
        m_upgradeTab = false;
        UpdateCraftingPanel(false);
    }

    public void OnTabUpgradePressed()
    {
        m_upgradeTab = true;
        UpdateCraftingPanel(false);
    }

    // Shows the recipe's name, description and costs, and whether it can be made now.
    public void SetRecipe(RecipeDataPair pair)
    {
        foreach (var p in m_availableRecipes)
            if (p.InterfaceElement != null) p.InterfaceElement.transform.Find("selected").gameObject.SetActive(p == pair);
        m_selectedRecipe = pair;
        m_craftRecipe = pair?.Recipe;
        m_craftUpgradeItem = pair?.ItemData;
        var player = Player.m_localPlayer;
        int quality = pair?.ItemData != null ? pair.ItemData.m_quality + 1 : 1;
        m_recipeName.text = pair != null ? Localization.instance.Localize(pair.Recipe.m_item.m_itemData.m_shared.m_name) : "";
        m_recipeDecription.text = pair != null ? Localization.instance.Localize(pair.Recipe.m_item.m_itemData.m_shared.m_description) : "";
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            var req = pair != null && i < pair.Recipe.m_resources.Length ? pair.Recipe.m_resources[i] : null;
            m_recipeRequirementList[i].SetActive(req != null && player != null && SetupRequirement(m_recipeRequirementList[i].transform, req, player, true, quality));
        }
        m_craftButton.interactable = pair != null && player != null && player.HaveRequirements(pair.Recipe, false, quality);
    }

    // One cost on the panel: the item's icon and name and the amount, red when not carried.
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        var icon = elementRoot.Find("res_icon").GetComponent<Image>();
        var name = elementRoot.Find("res_name").GetComponent<TMP_Text>();
        var amount = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        int need = req.m_resItem != null ? req.GetAmount(quality) * craftMultiplier : 0;
        if (req.m_resItem == null || need <= 0)
        {
            icon.gameObject.SetActive(false);
            name.gameObject.SetActive(false);
            amount.gameObject.SetActive(false);
            return false;
        }
        icon.gameObject.SetActive(true);
        name.gameObject.SetActive(true);
        amount.gameObject.SetActive(true);
        icon.sprite = req.m_resItem.m_itemData.GetIcon();
        name.text = Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name);
        amount.text = need.ToString();
        amount.color = player.NoCostCheat() || player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) >= need ? Color.white : Color.red;
        return true;
    }

    void OnCraftPressed()
    {
        var player = Player.m_localPlayer;
        if (player == null || m_craftRecipe == null || m_craftTimer >= 0f) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (!player.HaveRequirements(m_craftRecipe, false, quality)) return;
        m_craftTimer = 0f;
    }

    // Makes the selected recipe, or the selected item one quality level better; the upgraded item
    // takes the place of the one it replaces.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        var old = m_craftUpgradeItem;
        var recipe = m_craftRecipe ?? (old != null && ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(old) : null);
        if (recipe == null || recipe.m_item == null) return;
        var inv = player.GetInventory();
        int quality = old != null ? old.m_quality + 1 : 1;
        if (old != null && (!inv.ContainsItem(old) || quality > old.m_shared.m_maxQuality)) return;
        if (!player.HaveRequirements(recipe, false, quality))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        if (old == null && !inv.CanAddItem(recipe.m_item.gameObject, recipe.m_amount))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        ItemDrop.ItemData made;
        if (old != null)
        {
            player.UnequipItem(old, false);
            inv.RemoveItem(old);
            made = Inventory.NewItem(old.m_dropPrefab ?? recipe.m_item.gameObject, 1);
            made.m_quality = quality;
            made.m_variant = m_craftVariant;
            made.m_crafterID = player.GetPlayerID();
            made.m_crafterName = player.GetPlayerName();
            made.m_durability = made.GetMaxDurability();
            made.m_gridPos = old.m_gridPos;
            inv.m_inventory.Add(made);
            inv.Changed();
        }
        else made = inv.AddItem(recipe.m_item.gameObject.name, recipe.m_amount, 1, m_craftVariant, player.GetPlayerID(), player.GetPlayerName());
        if (made == null) return;
        player.ConsumeResources(recipe.m_resources, quality);
        Game.instance?.GetPlayerProfile()?.IncrementStatItemCraft(recipe.m_item.m_itemData.m_shared.m_name);
        m_craftUpgradeItem = null;
        UpdateCraftingPanel(false);
    }

    // ---- dragging items between cells

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var player = Player.m_localPlayer;
        if (player == null || player.IsTeleporting()) return;
        var inv = grid.GetInventory();
        if (m_dragGo != null)
        {
            if (item == m_dragItem) { SetupDragItem(null, null, 1); return; }
            bool moved;
            if (item != null && item != m_dragItem && m_dragInventory == inv && m_dragAmount == m_dragItem.m_stack
                && item.m_shared.m_name != m_dragItem.m_shared.m_name)
            {
                item.m_gridPos = m_dragItem.m_gridPos;
                m_dragItem.m_gridPos = pos;
                inv.Changed();
                moved = true;
            }
            else moved = inv.MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y);
            if (!moved) return;
            m_moveItemEffects.Create(transform.position, Quaternion.identity);
            SetupDragItem(null, null, 1);
            UpdateCraftingPanel(false);
            return;
        }
        if (item == null) return;
        switch (mod)
        {
            case InventoryGrid.Modifier.Move:
                var other = inv == player.GetInventory() ? m_currentContainer?.GetInventory() : player.GetInventory();
                if (other != null) other.MoveItemToThis(inv, item);
                break;
            case InventoryGrid.Modifier.Split:
                // Takes half the stack straight away; the game opens a split dialog where the
                // player picks the amount.
                if (item.m_stack > 1) SetupDragItem(item, inv, item.m_stack / 2);
                break;
            default:
                SetupDragItem(item, inv, item.m_stack);
                break;
        }
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) Destroy(m_dragGo);
        m_dragGo = null;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null) return;
        m_dragGo = new GameObject("DragItem", typeof(RectTransform));
        m_dragGo.transform.SetParent(transform, false);
        m_dragGo.AddComponent<Image>().sprite = item.GetIcon();
    }

    // ---- the plain screen

    void BuildDefault()
    {
        m_animator = gameObject.AddComponent<Animator>();
        m_player = Node("Player", transform);
        m_weight = InventoryGrid.Child<TextMeshProUGUI>("Weight", m_player);
        m_playerGrid = Node("PlayerGrid", m_player).gameObject.AddComponent<InventoryGrid>();
        m_container = Node("Container", transform);
        m_containerGrid = Node("ContainerGrid", m_container).gameObject.AddComponent<InventoryGrid>();

        m_crafting = Node("Crafting", transform);
        m_craftingStationName = InventoryGrid.Child<TextMeshProUGUI>("StationName", m_crafting);
        var list = Node("RecipeList", m_crafting);
        m_recipeEnsureVisible = Node("Recipes", list);
        m_recipeListRoot = Node("ListRoot", m_recipeEnsureVisible);
        m_recipeListScroll = InventoryGrid.Child<Scrollbar>("RecipeScroll", list);
        var desc = Node("Decription", m_crafting);
        m_recipeName = InventoryGrid.Child<TextMeshProUGUI>("RecipeName", desc);
        m_recipeDecription = InventoryGrid.Child<TextMeshProUGUI>("Description", desc);
        m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            var res = Node("res_" + i, desc);
            InventoryGrid.Child<Image>("res_icon", res);
            InventoryGrid.Child<TextMeshProUGUI>("res_name", res);
            InventoryGrid.Child<TextMeshProUGUI>("res_amount", res);
            m_recipeRequirementList[i] = res.gameObject;
        }
        m_craftButton = InventoryGrid.Child<Button>("CraftButton", desc);
        InventoryGrid.Child<TextMeshProUGUI>("Text", m_craftButton.transform);

        var row = Node("RecipeElement", transform);
        row.sizeDelta = new Vector2(250f, m_recipeListSpace);
        row.gameObject.AddComponent<Image>();
        row.gameObject.AddComponent<Button>();
        InventoryGrid.Child<Image>("icon", row);
        InventoryGrid.Child<TextMeshProUGUI>("name", row);
        InventoryGrid.Child<GuiBar>("Durability", row);
        InventoryGrid.Child<TextMeshProUGUI>("QualityLevel", row);
        InventoryGrid.Child<Image>("selected", row);
        row.gameObject.SetActive(false);
        m_recipeElementPrefab = row.gameObject;
    }

    static RectTransform Node(string name, Transform parent)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        return rt;
    }
}
