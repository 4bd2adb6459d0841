// Stand-in for the game's CraftingStation: a workbench-like piece. Using it makes it the player's
// station and opens the crafting panel; building near it is allowed within its range.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 10f;
    public int m_level = 1;

    public void Awake() => m_allStations.Add(this);
    public void OnDestroy() => m_allStations.Remove(this);

    public int GetLevel() => m_level;

    public static bool HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (var s in m_allStations)
            if (s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild) return true;
        return false;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player) || player != Player.m_localPlayer) return false;
        player.SetCraftingStation(this);
        if (InventoryGui.instance != null) InventoryGui.instance.Show(null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
