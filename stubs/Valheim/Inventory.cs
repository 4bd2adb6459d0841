// Stand-in for the game's Inventory: a grid of item stacks with the plain rules (stacking, first
// free cell, capacity, weight, save/load through ZPackage) that the mod's patches sit on.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width = 4;
    public int m_height = 4;
    public float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name; m_bkg = bkg; m_width = w; m_height = h;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHeight(int height)
    {
        m_height = height;
        Changed();
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public float GetTotalWeight() => m_totalWeight;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (var it in m_inventory)
            if (it.m_gridPos.x == x && it.m_gridPos.y == y) return it;
        return null;
    }

    public int CountItems(string name, int quality = -1)
    {
        int n = 0;
        foreach (var it in m_inventory)
            if ((name == null || it.m_shared.m_name == name) && (quality < 0 || it.m_quality == quality)) n += it.m_stack;
        return n;
    }

    public bool TopFirst(ItemDrop.ItemData item) => item.IsEquipable() && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int i = 0; i < m_height; i++)
        {
            int y = topFirst ? i : m_height - 1 - i;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float SlotsUsedPercentage() => m_width * m_height <= 0 ? 100f : m_inventory.Count * 100f / (m_width * m_height);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (var it in m_inventory)
            if (it.m_shared.m_name == name && it.m_quality == quality && it.m_worldLevel == worldLevel
                && it.m_stack < it.m_shared.m_maxStackSize) return it;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int space = 0;
        foreach (var it in m_inventory)
            if (it.m_shared.m_name == name && it.m_worldLevel == worldLevel && it.m_stack < it.m_shared.m_maxStackSize)
                space += it.m_shared.m_maxStackSize - it.m_stack;
        return space;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    // Adds a stack: first onto free room in stacks of the same item, the rest into free cells.
    // False when not all of it found room; what did is kept.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool all = true;
        if (item.m_shared.m_maxStackSize > 1)
        {
            while (item.m_stack > 0)
            {
                var into = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (into == null) break;
                int n = Math.Min(into.m_shared.m_maxStackSize - into.m_stack, item.m_stack);
                into.m_stack += n;
                item.m_stack -= n;
            }
        }
        while (item.m_stack > 0)
        {
            var pos = FindEmptySlot(TopFirst(item));
            if (pos.x < 0) { all = false; break; }
            var part = item;
            if (item.m_stack > item.m_shared.m_maxStackSize)
            {
                part = item.Clone();
                part.m_stack = item.m_shared.m_maxStackSize;
                item.m_stack -= part.m_stack;
            }
            part.m_gridPos = pos;
            m_inventory.Add(part);
            if (part == item) break;
        }
        Changed();
        return all;
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var here = GetItemAt(x, y);
        if (here != null)
        {
            if (here.m_shared.m_name != item.m_shared.m_name || here.m_quality != item.m_quality
                || here.m_stack + amount > here.m_shared.m_maxStackSize) return false;
            here.m_stack += amount;
        }
        else
        {
            var part = item.Clone();
            part.m_stack = amount;
            part.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        var item = NewItem(prefab, amount);
        return item != null && AddItem(item);
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp = false, bool isNew = false)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        var item = NewItem(prefab, stack);
        if (item == null) return null;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_durability = item.GetMaxDurability();
        if (!CanAddItem(item)) return null;
        return AddItem(item) ? item : null;
    }

    public static ItemDrop.ItemData NewItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_equipped = false;
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            var it = m_inventory[i];
            if (it.m_shared.m_name != name || (itemQuality >= 0 && it.m_quality != itemQuality)) continue;
            int n = Math.Min(it.m_stack, amount);
            it.m_stack -= n;
            amount -= n;
            if (it.m_stack <= 0) m_inventory.RemoveAt(i);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    // Moves the whole stack from another inventory into this one, onto stacks or free cells.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!fromInventory.ContainsItem(item) || !CanAddItem(item)) return false;
        fromInventory.m_inventory.Remove(item);
        AddItem(item);
        fromInventory.Changed();
        return true;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!fromInventory.ContainsItem(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        if (fromInventory == this && GetItemAt(x, y) == null && amount == item.m_stack)
        {
            item.m_gridPos = new Vector2i(x, y);
            Changed();
            return true;
        }
        if (!AddItem(item, amount, x, y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        m_width = original.m_width;
        m_height = original.m_height;
        foreach (var it in original.m_inventory)
        {
            it.m_equipped = false;
            m_inventory.Add(it);
        }
        original.m_inventory.Clear();
        original.Changed();
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        foreach (var it in m_inventory)
            if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && it.m_shared.m_ammoType == ammoName
                && (matchPrefabName == null || (it.m_dropPrefab != null && it.m_dropPrefab.name == matchPrefabName)))
                return it;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (var it in m_inventory) m_totalWeight += it.GetWeight();
    }

    public void Changed()
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }

    public void Changed(bool updateWeight, bool notify)
    {
        Changed();
    }

    public void Save(ZPackage pkg)
    {
        // The stub writes 1 as the format number, and Load reads that number back without checking
        // it; the game writes its own current format number, and its Load reads older layouts
        // according to that number.
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (var it in m_inventory)
        {
            pkg.Write(it.m_dropPrefab != null ? it.m_dropPrefab.name : "");
            pkg.Write(it.m_stack);
            pkg.Write(it.m_durability);
            pkg.Write(it.m_gridPos.x);
            pkg.Write(it.m_gridPos.y);
            pkg.Write(it.m_equipped);
            pkg.Write(it.m_quality);
            pkg.Write(it.m_variant);
            pkg.Write(it.m_crafterID);
            pkg.Write(it.m_crafterName ?? "");
            pkg.Write(it.m_worldLevel);
            pkg.Write(it.m_pickedUp);
            pkg.Write(it.m_customData.Count);
            foreach (var kv in it.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }

    // Items whose prefab is not in ObjectDB are skipped.
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int n = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < n; i++)
        {
            string name = pkg.ReadString();
            var item = NewItem(ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null, 1) ?? new ItemDrop.ItemData();
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            item.m_worldLevel = pkg.ReadInt();
            item.m_pickedUp = pkg.ReadBool();
            int data = pkg.ReadInt();
            item.m_customData = new Dictionary<string, string>();
            for (int d = 0; d < data; d++) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (item.m_dropPrefab != null) m_inventory.Add(item);
        }
        Changed();
    }
}
