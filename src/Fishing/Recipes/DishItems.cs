/*
 * Registers the fish dishes as cloned items once the game's prefabs exist, then keeps their
 * cauldron recipes in step with the configuration. Init only subscribes handlers. Add clones each
 * dish from its base prefab. ApplyConfig rebuilds every dish recipe when the configuration is
 * synchronized, when a dish setting changes, when ObjectDB wakes and when a world starts.
 * ApplyConfig does nothing until ObjectDB holds items, so early triggers are harmless and a later
 * one catches up.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FeelGood.Fishing.Recipes
{
    /// <summary>
    /// Fish dishes cooked at the cauldron. The items are cloned from their base prefabs, and
    /// their recipes are read from the config and rebuilt whenever a setting changes.
    /// </summary>
    public static class DishItems
    {
        /// <summary>
        /// The same dictionary is handed to RecipeKeeper.Make on every apply, so it lives across
        /// rebuilds rather than being made anew each time.
        /// </summary>
        private static readonly Dictionary<string, Recipe> Ours = new Dictionary<string, Recipe>();
        /// <summary>
        /// Keyed by dish prefab name; only dishes whose base prefab was found and cloned end up
        /// here.
        /// </summary>
        public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Add;
            Jotunn.Managers.SynchronizationManager.OnConfigurationSynchronized += (_, __) => ApplyConfig();
            FishingCfg.Dishes.SettingChanged += (_, __) => ApplyConfig();
            // Each dish recipe entry gets its own handler, so editing any single recipe rebuilds
            // all of them.
            foreach (ConfigEntry<string> e in FishingCfg.DishRecipes.Values)
                e.SettingChanged += (_, __) => ApplyConfig();
        }

        private static void Add()
        {
            try
            {
                foreach (FishDish d in FishTables.Dishes)
                    AddOne(d);
                FeelGoodPlugin.Log.LogInfo($"Added {Prefabs.Count} fish dishes.");
            }
            catch (Exception e)
            {
                FeelGoodPlugin.Log.LogError("Could not add the fish dishes: " + e);
            }
            finally
            {
                // Unsubscribed in finally, so the dishes are cloned at most once even if an
                // exception stops the loop partway.
                PrefabManager.OnVanillaPrefabsAvailable -= Add;
            }
        }

        private static void AddOne(FishDish d)
        {
            if (PrefabManager.Instance.GetPrefab(d.Base) == null)
            {
                FeelGoodPlugin.Log.LogWarning($"No {d.Base}; no {d.Prefab}.");
                return;
            }

            CustomItem ci = new CustomItem(d.Prefab, d.Base);
            if (ci.ItemPrefab == null) return;

            ItemDrop.ItemData.SharedData data = ci.ItemDrop.m_itemData.m_shared;
            data.m_name = "$" + d.Prefab;
            data.m_description = "$" + d.Prefab + "_desc";
            data.m_food = d.Health;
            data.m_foodStamina = d.Stamina;
            data.m_foodEitr = d.Eitr;
            data.m_foodRegen = d.Regen;
            data.m_foodBurnTime = d.BurnTime;
            data.m_maxStackSize = 10;
            data.m_weight = 1.0f;
            data.m_teleportable = true;

            // Tinting and icon rendering are skipped on a headless server, which keeps the base
            // prefab's icons.
            if (!GUIManager.IsHeadless())
            {
                Bait.BaitItems.Tint(ci.ItemPrefab, new Color(d.R, d.G, d.B));
                Sprite icon = Bait.BaitItems.Icon(ci.ItemPrefab);
                if (icon != null) data.m_icons = new[] { icon };
            }

            ItemManager.Instance.AddItem(ci);
            Prefabs[d.Prefab] = ci.ItemPrefab;
        }

        /// <summary>One recipe line per dish, from the config, every time a setting is changed.</summary>
        public static void ApplyConfig()
        {
            ObjectDB odb = ObjectDB.instance;
            if (odb == null || odb.m_items == null || odb.m_items.Count == 0) return;
            try
            {
                foreach (FishDish d in FishTables.Dishes)
                {
                    // A dish with no config entry falls back to its built-in recipe text; the
                    // built-in text is also passed along separately.
                    string text = FishingCfg.DishRecipes.TryGetValue(d.Key, out ConfigEntry<string> entry)
                        ? entry.Value : d.Recipe;
                    Bait.RecipeKeeper.Make(odb, Ours, d.Prefab, text, d.Recipe,
                        FishTables.Cauldron, d.Tier, d.Amount, FishingCfg.Dishes.Value);
                }
                Bait.RecipeKeeper.Refresh();
            }
            catch (Exception e)
            {
                FeelGoodPlugin.Log.LogWarning("Could not set up the fish dish recipes: " + e.Message);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        private static class AddToObjectDB
        {
            /// <summary>
            /// Last priority makes this postfix run after other postfixes on ObjectDB.Awake.
            /// </summary>
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
            private static void Postfix() => ApplyConfig();
        }

        [HarmonyLib.HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class ApplyOnWorldStart
        {
            private static void Postfix() => ApplyConfig();
        }
    }
}
