// Stand-in for the game's HUD: Hud (the on-screen root, hover name, build menu with its search
// field), MessageHud (center and top-left messages) and HotkeyBar (the first inventory row as hotkeys).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public class BuildPanel : MonoBehaviour
    {
        public GuiInputField m_searchField;

        public bool SearchFieldFocused => m_searchField != null && m_searchField.isFocused;
    }

    public static Hud instance;

    public GameObject m_rootObject;
    public TMP_Text m_hoverName;
    public BuildPanel m_buildUi;
    public bool m_userHidden;

    // Without a screen made for it, the HUD makes its root, hover name and build menu search field.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        if (m_rootObject != null) return;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
        m_hoverName = InventoryGrid.Child<TextMeshProUGUI>("HoverName", m_rootObject.transform);
        m_buildUi = InventoryGrid.Child<BuildPanel>("BuildHud", m_rootObject.transform);
        var field = InventoryGrid.Child<GuiInputField>("SearchField", m_buildUi.transform);
        field.gameObject.AddComponent<Image>();
        field.textComponent = InventoryGrid.Child<TextMeshProUGUI>("Text", field.transform);
        field.placeholder = InventoryGrid.Child<TextMeshProUGUI>("Placeholder", field.transform);
        InventoryGrid.Child<TextMeshProUGUI>("SearchBarHint", field.transform);
        m_buildUi.m_searchField = field;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    public List<string> m_log = new List<string>();

    public void Awake()
    {
        instance = this;
        if (m_messageText == null) m_messageText = InventoryGrid.Child<TextMeshProUGUI>("TopLeftMessage", transform);
        if (m_messageCenterText == null) m_messageCenterText = InventoryGrid.Child<TextMeshProUGUI>("CenterMessage", transform);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // Here the text shows at once and the icon is dropped, while the game queues top-left
        // messages and shows each one for a while with its icon.
        text = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        m_log.Add(text);
        if (type == MessageType.Center) m_messageCenterText.text = text;
        else m_messageText.text = text;
    }
}

// The hotbar shows the items of the first inventory row, key 1 being column 0.
public class HotkeyBar : MonoBehaviour
{
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
    public Sprite[] m_icons = new Sprite[8];

    public void Update()
    {
        var player = Player.m_localPlayer;
        if (player != null) UpdateIcons(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateIcons(Player player)
    {
        m_items.Clear();
        var inv = player.GetInventory();
        for (int x = 0; x < m_icons.Length; x++)
        {
            var item = inv.GetItemAt(x, 0);
            m_icons[x] = item != null ? item.GetIcon() : null;
            if (item != null) m_items.Add(item);
        }
    }
}
