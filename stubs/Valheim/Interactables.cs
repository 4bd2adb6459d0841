// Stand-in for the game's hover and use interfaces and the plain usable pieces the mod touches:
// Container (a chest with an inventory), TombStone (a grave holding a dead player's items),
// Pickable, Fireplace, ArmorStand, Sign and Switch.
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_chest";
    public int m_width = 5;
    public int m_height = 2;
    public Inventory m_inventory;

    public void Awake() => m_inventory = new Inventory(m_name, null, m_width, m_height);

    public Inventory GetInventory() => m_inventory;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Opens the screen at once; the game first checks lock and ward access and asks the owner
        // over the network before opening.
        if (hold || !(user is Player p) || p != Player.m_localPlayer || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// Using the grave takes back what fits of its items.
public class TombStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_ownerName = "";
    public long m_owner;

    public void Setup(string ownerName, long owner)
    {
        m_ownerName = ownerName;
        m_owner = owner;
    }

    public string GetHoverText() => Localization.instance.Localize(m_ownerName + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    public string GetHoverName() => m_ownerName;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        var box = GetComponent<Container>();
        if (hold || box == null) return false;
        // Here any user takes whatever fits and the grave never opens; in the game only the owner
        // takes everything, when it all fits, and otherwise the container opens.
        foreach (var item in box.GetInventory().GetAllItems().ToArray())
            user.GetInventory().MoveItemToThis(box.GetInventory(), item);
        if (box.GetInventory().NrOfItems() == 0)
        {
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
            else Destroy(gameObject);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// Picking gives the item once.
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public bool m_picked;

    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    public string GetHoverName() => m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : "";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Adds the item straight to the inventory and stays picked for good; the game drops it on
        // the ground, keeps the picked state in its ZDO and can respawn it.
        if (hold || m_picked || m_itemPrefab == null || !user.GetInventory().AddItem(m_itemPrefab, m_amount)) return false;
        m_picked = true;
        if (user == Player.m_localPlayer) Game.instance?.GetPlayerProfile()?.IncrementStatPickable(m_itemPrefab.name);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// A fire burns its fuel (kept in its ZDO) and goes wet, and so out, in rain without a roof.
public class Fireplace : MonoBehaviour
{
    public string m_name = "$piece_fire";
    public float m_startFuel = 3f;
    public float m_secPerFuel = 3f;
    public float m_igniteInterval = 1f;
    public Vector3 m_coverCheckOffset = new Vector3(0f, 0.5f, 0f);
    public float m_checkTerrainOffset = 0.2f;
    public SmokeSpawner m_smokeSpawner;
    public bool m_wet;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Cover.GetCoverForPoint(transform.position + m_coverCheckOffset, out float cover, out bool roof);
        m_wet = EnvMan.IsWet() && !roof;
        // Fuel burns by frame time here; the game burns it by the network time passed since the
        // last update stored in the ZDO.
        if (IsBurning()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - Time.deltaTime / m_secPerFuel));
    }

    public bool IsBurning() => !m_wet && GetFuel() > 0f;
}

// Cooks raw items in its slots while its fire burns (a fire nearby, or its own fuel): done after
// the cooking time, burnt after twice that.
public class CookingStation : MonoBehaviour
{
    public enum Status { NotDone, Done, Burnt }

    [System.Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public bool m_requireFire = true;
    public bool m_useFuel;
    public float m_fireCheckRadius = 0.25f;
    public int m_slots = 2;
    public string m_overCookedItem = "";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
    }

    public void RPC_AddFuel(long sender) => m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);

    public void RPC_AddItem(long sender, string itemName, bool unused)
    {
        for (int i = 0; i < m_slots; i++)
            if (m_nview.GetZDO().GetString("slot" + i, "") == "")
            {
                m_nview.GetZDO().Set("slot" + i, itemName);
                m_nview.GetZDO().Set("slot" + i + "_time", 0f);
                return;
            }
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    public bool IsFireLit()
    {
        if (m_useFuel) return GetFuel() > 0f;
        if (!m_requireFire) return true;
        foreach (var fire in FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
            if (fire.IsBurning() && Vector3.Distance(fire.transform.position, transform.position) <= m_fireCheckRadius + 1f) return true;
        return false;
    }

    ItemConversion Conversion(string itemName) =>
        m_conversion.Find(c => c.m_from != null && (c.m_from.name == itemName || (c.m_to != null && c.m_to.name == itemName)));

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out int variant)
    {
        itemName = m_nview.GetZDO().GetString("slot" + slot, "");
        cookedTime = m_nview.GetZDO().GetFloat("slot" + slot + "_time", 0f);
        var c = Conversion(itemName);
        status = itemName == m_overCookedItem && itemName != "" ? Status.Burnt
            : c != null && c.m_to != null && c.m_to.name == itemName ? Status.Done : Status.NotDone;
        variant = 0;
    }

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !IsFireLit()) return;
        var zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots; i++)
        {
            string item = zdo.GetString("slot" + i, "");
            if (item == "") continue;
            float t = zdo.GetFloat("slot" + i + "_time", 0f) + Time.deltaTime;
            zdo.Set("slot" + i + "_time", t);
            var c = Conversion(item);
            if (c == null || c.m_to == null) continue;
            if (item == c.m_from.name && t > c.m_cookTime) zdo.Set("slot" + i, c.m_to.name);
            else if (item == c.m_to.name && t > c.m_cookTime * 2f && m_overCookedItem != "") zdo.Set("slot" + i, m_overCookedItem);
        }
        // Uses a fixed 60 seconds per fuel unit; the game's station reads its own seconds-per-fuel
        // setting.
        if (m_useFuel) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - Time.deltaTime / 60f));
    }
}

public class ArmorStand : MonoBehaviour
{
    [System.Serializable]
    public class ArmorStandSupport
    {
        public List<GameObject> m_supports = new List<GameObject>();
    }

    public Animator m_poseAnimator;
    public int m_startPose;
    public int m_poseCount = 1;
    public EffectList m_effects = new EffectList();
    public List<ArmorStandSupport> m_supports = new List<ArmorStandSupport>();
}

public class Sign : MonoBehaviour
{
    public string m_text = "";
}

/// <summary>
/// Empty here; the game's Switch is an interactable that calls back when used or hovered.
/// </summary>
public class Switch : MonoBehaviour
{
}
