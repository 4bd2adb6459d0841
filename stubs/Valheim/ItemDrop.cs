// Stand-in for the game's ItemDrop (an item lying in the world) with its ItemData and SharedData:
// plain data and the rules the mod's patches sit on (weight, icon, tooltip, durability).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoDestroy = true;
    public bool m_autoPickup = true;
    public ZNetView m_nview;

    /// <summary>
    /// Unlike the game's ItemDrop, whose Awake also reads the item's saved fields back from its
    /// network object, this stub only caches the ZNetView and resolves the drop prefab, so
    /// LoadFromZDO is never reached from here.
    /// </summary>
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    public string GetHoverText() => Localization.instance.Localize(m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    public string GetHoverName() => m_itemData.m_shared.m_name;

    public bool Interact(Humanoid character, bool repeat, bool alt) => !repeat && character.Pickup(gameObject, true, true);
    public bool UseItem(Humanoid user, ItemData item) => false;

    // Puts a copy of the item into the world as an instance of its prefab.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Save();
        return drop;
    }

    public void SetStack(int stack) { m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize); Save(); }
    public void SetQuality(int quality) { m_itemData.m_quality = quality; Save(); }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        zdo.Set("durability", item.m_durability);
        zdo.Set("stack", item.m_stack);
        zdo.Set("quality", item.m_quality);
        zdo.Set("variant", item.m_variant);
        zdo.Set("crafterID", item.m_crafterID);
        zdo.Set("crafterName", item.m_crafterName ?? "");
        zdo.Set("worldLevel", item.m_worldLevel);
        zdo.Set("dataCount", item.m_customData.Count);
        int i = 0;
        foreach (var kv in item.m_customData)
        {
            zdo.Set("data_" + i, kv.Key);
            zdo.Set("data__" + i, kv.Value);
            i++;
        }
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo, int worldLevel = -1)
    {
        item.m_durability = zdo.GetFloat("durability", item.m_durability);
        item.m_stack = zdo.GetInt("stack", item.m_stack);
        item.m_quality = zdo.GetInt("quality", item.m_quality);
        item.m_variant = zdo.GetInt("variant", item.m_variant);
        item.m_crafterID = zdo.GetLong("crafterID", item.m_crafterID);
        item.m_crafterName = zdo.GetString("crafterName", item.m_crafterName);
        item.m_worldLevel = worldLevel >= 0 ? worldLevel : zdo.GetInt("worldLevel", item.m_worldLevel);
        int n = zdo.GetInt("dataCount", 0);
        if (n > 0) item.m_customData.Clear();
        for (int i = 0; i < n; i++)
            item.m_customData[zdo.GetString("data_" + i, "")] = zdo.GetString("data__" + i, "");
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            Misc, Helmet, Chest, Legs, Shoulder, Utility, Trinket, OneHandedWeapon, TwoHandedWeapon,
            TwoHandedWeaponLeft, Bow, Shield, Torch, Tool, Ammo,
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public Vector2i m_gridPos;
        public bool m_equipped;
        public bool m_pickedUp;
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon: case ItemType.TwoHandedWeapon: case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow: case ItemType.Shield: case ItemType.Torch: case ItemType.Tool:
                case ItemType.Helmet: case ItemType.Chest: case ItemType.Legs: case ItemType.Shoulder:
                case ItemType.Utility: case ItemType.Trinket: case ItemType.Ammo:
                    return true;
            }
            return false;
        }

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Torch or ItemType.Tool;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeight(int stackOverride = -1)
        {
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            return m_shared.m_weight * stack;
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetDurabilityPercentage()
        {
            float max = GetMaxDurability();
            return max <= 0f ? 1f : Mathf.Clamp01(m_durability / max);
        }

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality);
        public HitData.DamageTypes GetDamage(int quality)
        {
            var d = m_shared.m_damages;
            if (quality > 1) d.Add(m_shared.m_damagesPerLevel, quality - 1);
            return d;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDrawStaminaDrain()
        {
            return m_shared.m_attack != null ? m_shared.m_attack.m_drawStaminaDrain : 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Sprite GetIcon()
        {
            var icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showHint = false)
        {
            var sb = new StringBuilder();
            sb.Append(item.m_shared.m_description);
            sb.Append("\n");
            if (item.m_shared.m_maxQuality > 1) sb.Append("\n$item_quality: ").Append(qualityLevel);
            if (item.m_shared.m_useDurability)
                sb.Append("\n$item_durability: ").Append(Mathf.CeilToInt(item.GetDurabilityPercentage() * 100f)).Append("%");
            sb.Append("\n$item_weight: ").Append(item.GetWeight(stackOverride).ToString("0.0"));
            if (item.m_shared.m_value > 0) sb.Append("\n$item_value: ").Append(item.m_shared.m_value);
            if (!string.IsNullOrEmpty(item.m_crafterName)) sb.Append("\n$item_crafter: ").Append(item.m_crafterName);
            return Localization.instance != null ? Localization.instance.Localize(sb.ToString()) : sb.ToString();
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_scaleByQuality;
            public string m_ammoType = "";
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_movementModifier;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodRegen;
            public float m_foodBurnTime;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus;
            public float m_backstabBonus;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_attackStatusEffect;
            public StatusEffect m_fullAdrenalineSE;
            public float m_maxAdrenaline;
            public string m_setName = "";
            public int m_setSize;
            public PieceTable m_buildPieces;
            public GameObject m_spawnOnHit;
            public GameObject m_spawnOnHitTerrain;
            public EffectList m_triggerEffect = new EffectList();
        }
    }
}
