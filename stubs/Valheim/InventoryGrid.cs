// Stand-in for the game's InventoryGrid and InventoryElement: the cells of an inventory on screen,
// one element per cell laid out row by row, showing the item there; clicking a cell reports it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public Image m_icon;
    public Image m_equiped;
    public TMP_Text m_amount;
    public GuiBar m_durability;
    public UITooltip m_tooltip;
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public int m_width = 4;
    public int m_height = 4;
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public Vector2i m_selected;
    public UIGroupHandler m_uiGroup;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;

    public void Awake()
    {
        if (m_gridRoot == null)
        {
            m_gridRoot = (RectTransform)new GameObject("Root", typeof(RectTransform)).transform;
            m_gridRoot.SetParent(transform, false);
        }
        if (m_elementPrefab == null) m_elementPrefab = MakeElementPrefab(transform);
        if (m_uiGroup == null) m_uiGroup = gameObject.AddComponent<UIGroupHandler>();
    }

    // The cell's look: a frame with an icon, the worn marker, the stack size, a durability bar,
    // a tooltip and a "binding" child for the hotbar key.
    static GameObject MakeElementPrefab(Transform parent)
    {
        var go = new GameObject("Element", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        ((RectTransform)go.transform).sizeDelta = new Vector2(64f, 64f);
        go.AddComponent<Image>();
        go.AddComponent<Button>();
        var e = go.AddComponent<InventoryElement>();
        e.m_icon = Child<Image>("icon", go.transform);
        e.m_equiped = Child<Image>("equiped", go.transform);
        e.m_amount = Child<TextMeshProUGUI>("amount", go.transform);
        e.m_durability = Child<GuiBar>("durability", go.transform);
        // The binding text is created but never filled in; the game's player grid shows the hotbar
        // key numbers in its top row.
        Child<TextMeshProUGUI>("binding", go.transform);
        e.m_tooltip = go.AddComponent<UITooltip>();
        go.SetActive(false);
        return go;
    }

    public static T Child<T>(string name, Transform parent) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        if (m_width != m_inventory.m_width || m_height != m_inventory.m_height || m_elements.Count != m_width * m_height)
            RebuildElements();
        foreach (var e in m_elements)
        {
            var item = m_inventory.GetItemAt(e.m_pos.x, e.m_pos.y);
            e.m_icon.enabled = item != null;
            e.m_icon.color = item == dragItem ? Color.grey : Color.white;
            e.m_equiped.enabled = item != null && item.m_equipped;
            e.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            e.m_durability.gameObject.SetActive(item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability());
            if (item == null) { e.m_tooltip.Set("", ""); continue; }
            e.m_icon.sprite = item.GetIcon();
            if (item.m_shared.m_useDurability) e.m_durability.SetValue(item.GetDurabilityPercentage());
            e.m_tooltip.Set(item.m_shared.m_name, ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, item.m_worldLevel));
        }
    }

    void RebuildElements()
    {
        foreach (var e in m_elements) if (e != null) Destroy(e.gameObject);
        m_elements.Clear();
        m_width = m_inventory.m_width;
        m_height = m_inventory.m_height;
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
            {
                var go = Instantiate(m_elementPrefab, m_gridRoot);
                go.SetActive(true);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                var e = go.GetComponent<InventoryElement>();
                e.m_pos = new Vector2i(x, y);
                var pos = e.m_pos;
                go.GetComponent<Button>().onClick.AddListener(() => OnLeftClick(pos));
                m_elements.Add(e);
            }
        m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, m_width * m_elementSpace);
        m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, m_height * m_elementSpace);
    }

    /// <summary>
    /// Every click reports Modifier.Select, so a click here never reaches the Move or Split cases
    /// of InventoryGui.OnSelectedItem; the game's grid picks Split or Move from held modifier keys
    /// and also handles right clicks.
    /// </summary>
    public void OnLeftClick(Vector2i pos) => m_onSelected?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos, Modifier.Select);

    public InventoryElement GetElement(int x, int y)
    {
        int i = y * m_width + x;
        return i >= 0 && i < m_elements.Count ? m_elements[i] : null;
    }

    public void SetGamepadSelection(Vector2i pos) => m_selected = pos;
    public Vector2i SelectionGridPosition => m_selected;
    public RectTransform GetGamepadSelectedElement() => (RectTransform)GetElement(m_selected.x, m_selected.y)?.transform;
}
