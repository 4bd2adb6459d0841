// Stand-in for the game's Humanoid: a character with an inventory and worn items. Equipping puts an
// item into the slot of its type (helmet, chest, legs, cape, utility, trinket, hands, ammo).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_ammoItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public VisEquipment m_visEquipment;
    public HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
        || item == m_ammoItem || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem);

    /// <summary>
    /// triggerEquipEffects is ignored here and in UnequipItem, while the game plays the item's
    /// equip or unequip effects when it is true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || IsItemEquiped(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, false); UnequipItem(m_rightItem, false); m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_leftItem, false); UnequipItem(m_rightItem, false); m_rightItem = item;
                break;
            default:
                UnequipItem(m_rightItem, false);
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (var it in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_ammoItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            UnequipItem(it, false);
    }

    /// <summary>
    /// The animation flag is ignored here and in ShowHandItems; the game plays a hide or draw
    /// animation when it is true.
    /// </summary>
    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem != null) { m_hiddenRightItem = m_rightItem; UnequipItem(m_rightItem, false); }
        if (!onlyRightHand && m_leftItem != null) { m_hiddenLeftItem = m_leftItem; UnequipItem(m_leftItem, false); }
    }

    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_hiddenRightItem != null) EquipItem(m_hiddenRightItem, false);
        if (!onlyRightHand && m_hiddenLeftItem != null) EquipItem(m_hiddenLeftItem, false);
        m_hiddenRightItem = m_hiddenLeftItem = null;
    }

    // Worn set effects and the model follow what is worn.
    public virtual void SetupEquipment()
    {
        m_equipmentStatusEffects.Clear();
        var sets = new Dictionary<string, int>();
        foreach (var it in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (it == null) continue;
            if (it.m_shared.m_equipStatusEffect != null) m_equipmentStatusEffects.Add(it.m_shared.m_equipStatusEffect);
            if (!string.IsNullOrEmpty(it.m_shared.m_setName) && it.m_shared.m_setStatusEffect != null)
            {
                sets.TryGetValue(it.m_shared.m_setName, out int n);
                sets[it.m_shared.m_setName] = ++n;
                if (n >= it.m_shared.m_setSize) m_equipmentStatusEffects.Add(it.m_shared.m_setStatusEffect);
            }
        }
        m_inventory.Changed();
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
    }

    // Hands the worn items' models to VisEquipment; the item reads stay plain field loads.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!isRagdoll)
        {
            visEq.SetLeftItem(m_leftItem != null && m_leftItem.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name.GetStableHashCode() : 0, m_leftItem != null ? m_leftItem.m_variant : 0);
            visEq.SetRightItem(m_rightItem != null && m_rightItem.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name.GetStableHashCode() : 0);
        }
        visEq.SetChestItem(m_chestItem != null && m_chestItem.m_dropPrefab != null ? m_chestItem.m_dropPrefab.name.GetStableHashCode() : 0);
        visEq.SetLegItem(m_legItem != null && m_legItem.m_dropPrefab != null ? m_legItem.m_dropPrefab.name.GetStableHashCode() : 0);
        visEq.SetHelmetItem(m_helmetItem != null && m_helmetItem.m_dropPrefab != null ? m_helmetItem.m_dropPrefab.name.GetStableHashCode() : 0);
        visEq.SetShoulderItem(m_shoulderItem != null && m_shoulderItem.m_dropPrefab != null ? m_shoulderItem.m_dropPrefab.name.GetStableHashCode() : 0, m_shoulderItem != null ? m_shoulderItem.m_variant : 0);
        visEq.SetUtilityItem(m_utilityItem != null && m_utilityItem.m_dropPrefab != null ? m_utilityItem.m_dropPrefab.name.GetStableHashCode() : 0);
        visEq.SetTrinketItem(m_trinketItem != null && m_trinketItem.m_dropPrefab != null ? m_trinketItem.m_dropPrefab.name.GetStableHashCode() : 0);
    }

    // Equipable items are put on or taken off, food is eaten; anything else is not used.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        // Here only equipping and eating are handled, while the game first offers the item to the
        // hovered object and also uses meads and other consumables.
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item)) UnequipItem(item);
            else if (inventory == m_inventory) EquipItem(item);
            return;
        }
        if (item.m_shared.m_food > 0f && this is Player p && p.EatFood(item))
            inventory.RemoveOneItem(item);
    }

    // Takes an item lying in the world into the inventory.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        // autoPickupDelay is ignored and no pickup message or effect appears here, while the game
        // holds a fresh drop back from auto pickup for a moment and reports the added item.
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || IsDead()) return false;
        var item = drop.m_itemData.Clone();
        if (item.m_dropPrefab == null && ObjectDB.instance != null)
            item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go));
        if (!m_inventory.CanAddItem(item)) return false;
        if (this is Player p) p.AddKnownItem(item);
        if (!m_inventory.AddItem(item)) return false;
        if (this == Player.m_localPlayer) Game.instance?.GetPlayerProfile()?.IncrementStatItemPickup(item.m_shared.m_name, item.m_stack);
        if (drop.m_nview != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else Destroy(go);
        if (autoequip && item.IsEquipable() && m_inventory.ContainsItem(item) && item.IsWeapon() && m_rightItem == null) EquipItem(item);
        return true;
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || !inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) UnequipItem(item, false);
        var drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        inventory.RemoveItem(item, amount);
        return drop != null;
    }
}
