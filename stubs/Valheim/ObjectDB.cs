// Stand-in for the game's ObjectDB and Recipe: the item prefabs, recipes and status effects of the
// game, looked up by prefab name or its stable hash.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        // Jotunn's hook: the custom items, recipes and status effects go in as the database wakes.
        Jotunn.Managers.ItemManager.Instance.Register();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (var go in m_items)
            if (go != null && go.name == name) return go;
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (var go in m_items)
            if (go != null && go.name.GetStableHashCode() == hash) return go;
        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (var r in m_recipes)
            if (r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (var se in m_StatusEffects)
            if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
