// Stand-in for Jotunn's custom item (Jotunn.Entities.CustomItem): a clone of a vanilla item prefab
// under a new name, with the recipe its ItemConfig describes.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab;
        public ItemDrop ItemDrop;
        public ItemConfig Config;
        // The recipe made from the ItemConfig (none without one); its station and resources are
        // looked up by name when ItemManager registers the item into ObjectDB.
        public Recipe Recipe;

        public CustomItem(string name, string basePrefabName) : this(name, basePrefabName, null) { }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(basePrefabName);
            if (basePrefab == null) { Main.Log.LogError("Base prefab " + basePrefabName + " for item " + name + " not found"); return; }
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            Config = itemConfig;
            if (itemConfig == null) return;
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            if (itemConfig.Name != null) shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) shared.m_description = itemConfig.Description;
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = "Recipe_" + name;
            Recipe.m_item = ItemDrop;
            Recipe.m_amount = itemConfig.Amount;
            Recipe.m_minStationLevel = itemConfig.MinStationLevel;
            Recipe.m_enabled = true;
        }

        // Looks up the recipe's station and resources by name, once the game's prefabs exist.
        public void ResolveRecipe()
        {
            if (Recipe == null) return;
            Recipe.m_craftingStation = RequirementConfig.GetStation(Config.CraftingStation);
            Recipe.m_resources = RequirementConfig.GetRequirements(Config.Requirements);
        }
    }
}
