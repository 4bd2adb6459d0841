// Stand-in for the game's other screens and overlays: the trader's store, text input, chat, menu,
// map, console, text viewer, barber, cutscenes, start menu, camera and the yes/no popup. Each knows
// whether it is shown; the store buys and sells for coins.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Trader : MonoBehaviour
{
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 1;
    }

    public string m_name = "";
}

// Buying takes the price in coins and gives the item; selling gives the item's value in coins.
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public ItemDrop m_coinPrefab;
    public Trader m_trader;
    public Trader.TradeItem m_selectedItem;

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_trader != null;

    public ItemDrop.ItemData GetSellableItem()
    {
        var player = Player.m_localPlayer;
        if (player == null) return null;
        foreach (var item in player.GetInventory().GetAllItems())
            if (item.m_shared.m_value > 0 && !item.m_equipped) return item;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuySelectedItem()
    {
        var player = Player.m_localPlayer;
        if (player == null || m_selectedItem == null || m_selectedItem.m_prefab == null || m_coinPrefab == null) return;
        var inv = player.GetInventory();
        string coins = m_coinPrefab.m_itemData.m_shared.m_name;
        if (inv.CountItems(coins) < m_selectedItem.m_price || !inv.CanAddItem(m_selectedItem.m_prefab.gameObject, m_selectedItem.m_stack)) return;
        inv.RemoveItem(coins, m_selectedItem.m_price);
        inv.AddItem(m_selectedItem.m_prefab.gameObject, m_selectedItem.m_stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellItem()
    {
        var player = Player.m_localPlayer;
        var item = GetSellableItem();
        if (item == null || m_coinPrefab == null) return;
        int price = item.m_shared.m_value * item.m_stack;
        player.GetInventory().RemoveItem(item);
        player.GetInventory().AddItem(m_coinPrefab.gameObject, price);
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;

    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_panel != null && instance.m_panel.activeSelf;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    public bool m_focused;

    public void Awake() => instance = this;
    public bool HasFocus() => m_focused;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;

    public bool m_visible;

    public void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public bool m_largeMap;

    public void Awake() => instance = this;
    public static bool IsOpen() => instance != null && instance.m_largeMap;
}

public class Console : MonoBehaviour
{
    public static Console instance;

    public bool m_visible;

    public void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;

    public bool m_visible;

    public void Awake() => instance = this;
    public bool IsVisible() => m_visible;
}

public class PlayerCustomizaton : MonoBehaviour
{
    public static bool m_barberVisible;

    public static bool IsBarberGuiVisible() => m_barberVisible;
}

public class CinematicsManager : MonoBehaviour
{
    public static CinematicsManager s_instance;
    public static bool m_playing;
    public static bool m_started;

    public void Awake() => s_instance = this;
    public static bool IsPlaying() => m_playing;
    public static bool IsStartedPlaying() => m_started;
    public static void Stop() { m_playing = false; m_started = false; }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public bool m_freeFly;

    public void Awake() => instance = this;
    public static bool InFreeFly() => instance != null && instance.m_freeFly;
}

// The start menu: picking a world and going into it.
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public World m_world;
    public bool m_startingWorld;

    public void Awake() => instance = this;
    /// <summary>
    /// This stub only sets a flag, unlike Valheim, where this starts loading the main game scene.
    /// </summary>
    public void TransitionToMainScene() => m_startingWorld = true;
}

public delegate void PopupButtonCallback();

public class YesNoPopup
{
    public string m_header;
    public string m_text;
    public PopupButtonCallback m_yes;
    public PopupButtonCallback m_no;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback)
    {
        m_header = header;
        m_text = text;
        m_yes = yesCallback;
        m_no = noCallback;
    }
}

// Popups stack; the top one is shown, its answers on the right (yes) and left (no) buttons.
public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;

    public Button buttonLeft;
    public Button buttonRight;
    public List<YesNoPopup> m_popups = new List<YesNoPopup>();

    public void Awake()
    {
        instance = this;
        if (buttonLeft == null) buttonLeft = InventoryGrid.Child<Button>("ButtonLeft", transform);
        if (buttonRight == null) buttonRight = InventoryGrid.Child<Button>("ButtonRight", transform);
        buttonLeft.onClick.AddListener(() => Top()?.m_no?.Invoke());
        buttonRight.onClick.AddListener(() => Top()?.m_yes?.Invoke());
    }

    YesNoPopup Top() => m_popups.Count > 0 ? m_popups[m_popups.Count - 1] : null;

    public static bool IsAvailable() => instance != null;
    public static bool IsVisible() => instance != null && instance.m_popups.Count > 0;
    public static void Push(YesNoPopup popup) => instance?.m_popups.Add(popup);

    public static void Pop()
    {
        if (instance != null && instance.m_popups.Count > 0) instance.m_popups.RemoveAt(instance.m_popups.Count - 1);
    }
}

public class Achievement
{
    public string m_id = "";
    public string m_name = "";
}

public class Achievements : MonoBehaviour
{
    public class AchievementList
    {
        public List<Achievement> m_achievements = new List<Achievement>();
    }

    public static Achievements m_instance;

    public List<AchievementList> m_achievementLists = new List<AchievementList>();
    public HashSet<string> m_unlocked = new HashSet<string>();

    public void Awake() => m_instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AchievementEvent(Achievement ach, bool showPopup)
    {
        if (!m_unlocked.Add(ach.m_id)) return;
        if (showPopup) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, ach.m_name);
    }
}
