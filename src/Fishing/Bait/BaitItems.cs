/*
 * Adds premium baits as tinted copies of vanilla bait and keeps their crafting recipes in ObjectDB
 * in line with the configuration. Items are registered once, when vanilla prefabs become
 * available. ApplyConfig then rebuilds the recipes whenever ObjectDB wakes, a world starts,
 * configuration is synchronised or a bait setting changes. RecipeKeeper stores each Recipe in the
 * Ours dictionary by prefab name, so repeated applications update the same objects instead of
 * adding new ones. Helper checks report whether an item is bait and what it is worth as pond food.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FeelGood.Fishing.Bait
{
    /// <summary>
    /// プライム餌を足し、その作り方を設定から当てる。
    /// </summary>
    public static class BaitItems
    {
        public const string AmmoType = "$item_fishingbait";
        public const string FeedBack = "FishingBait";

        /// <summary>
        /// Registered premium bait prefabs, keyed by their prefab name and filled by AddOne.
        /// </summary>
        public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// One Recipe per bait prefab, reused by RecipeKeeper.Make on every reapply.
        /// </summary>
        private static readonly Dictionary<string, Recipe> Ours = new Dictionary<string, Recipe>();

        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Add;
            SynchronizationManager.OnConfigurationSynchronized += (_, __) => ApplyConfig();
            FishingCfg.Baits.SettingChanged += (_, __) => ApplyConfig();
            // A change to any single recipe entry reapplies all of them.
            foreach (ConfigEntry<string> recipe in FishingCfg.BaitRecipes.Values)
                recipe.SettingChanged += (_, __) => ApplyConfig();
        }

        private static void Add()
        {
            try
            {
                foreach (PrimeBait b in FishTables.Baits) AddOne(b);
                FeelGoodPlugin.Log.LogInfo($"Added {Prefabs.Count} prime baits.");
            }
            catch (System.Exception e) { FeelGoodPlugin.Log.LogError("Could not add the prime baits: " + e); }
            finally { PrefabManager.OnVanillaPrefabsAvailable -= Add; }
        }

        /// <summary>バニラの餌をコピーして色を付ける。</summary>
        private static void AddOne(PrimeBait b)
        {
            if (PrefabManager.Instance.GetPrefab(b.Vanilla) == null)
            {
                FeelGoodPlugin.Log.LogWarning("No " + b.Vanilla + "; no " + b.Prefab + ".");
                return;
            }

            CustomItem ci = new CustomItem(b.Prefab, b.Vanilla);
            // CustomItem clones the vanilla bait, and a failed clone skips this bait without
            // registering it.
            if (ci.ItemPrefab == null) return;

            ItemDrop.ItemData.SharedData shared = ci.ItemDrop.m_itemData.m_shared;
            // The name and description become localisation tokens derived from the prefab name.
            shared.m_name = "$" + b.Prefab;
            shared.m_description = "$" + b.Prefab + "_desc";

            // Tinting and icon rendering are skipped on a headless server, which has no graphics
            // to draw them.
            if (!GUIManager.IsHeadless())
            {
                Tint(ci.ItemPrefab, new Color(b.R, b.G, b.B));
                Sprite icon = Icon(ci.ItemPrefab);
                // If icon rendering fails, the item keeps the icons cloned from the vanilla bait.
                if (icon != null) shared.m_icons = new[] { icon };
            }
            ItemManager.Instance.AddItem(ci);
            Prefabs[b.Prefab] = ci.ItemPrefab;
        }

        /// <summary>
        /// 見た目で区別する。
        /// 共有のマテリアルを触るとバニラの餌まで変わるから、複製して当て直す。
        /// </summary>
        internal static void Tint(GameObject go, Color tint)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Each material slot gets its own copy. HideFlags.DontUnloadUnusedAsset stops
                    // the copy from being unloaded while unreferenced.
                    Material copy = new Material(mats[i]) { name = mats[i].name + "_fg", hideFlags = HideFlags.DontUnloadUnusedAsset };
                    // The tint multiplies the existing colour channel by channel. For example,
                    // white times (1, 0.5, 0.2) gives (1, 0.5, 0.2). Materials without _Color are
                    // still copied but keep their colour.
                    if (copy.HasProperty("_Color")) copy.SetColor("_Color", copy.GetColor("_Color") * tint);
                    mats[i] = copy;
                }
                r.sharedMaterials = mats;
            }
        }

        /// <summary>アイコンをその場で描く。</summary>
        internal static Sprite Icon(GameObject prefab)
        {
            try
            {
                // UseCache is off, so the icon is always rendered fresh from the prefab's current,
                // tinted look.
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                {
                    Rotation = RenderManager.IsometricRotation, Width = 128, Height = 128, ParticleSimulationTime = -1f, UseCache = false
                });
            }
            catch (System.Exception e) { FeelGoodPlugin.Log.LogWarning("Icon for " + prefab.name + " failed: " + e.Message); return null; }
        }

        /// <summary>設定の作り方を当て直す。</summary>
        public static void ApplyConfig()
        {
            ObjectDB db = ObjectDB.instance;
            // Until ObjectDB exists and holds items, the bait prefabs cannot be looked up, so this
            // does nothing.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            try
            {
                foreach (PrimeBait b in FishTables.Baits)
                {
                    if (db.GetItemPrefab(b.Prefab) == null) continue;
                    // The vanilla bait's own recipe supplies the station, level and output amount.
                    // Without one, the defaults are piece_preptable, level 1 and 20.
                    Recipe old = db.m_recipes.Find(r => r != null && r.m_item != null && r.m_item.name == b.Vanilla);
                    // A configured cost for this bait's key wins over the built-in default recipe
                    // string.
                    string cost = FishingCfg.BaitRecipes.TryGetValue(b.Key, out ConfigEntry<string> entry) ? entry.Value : b.Recipe;
                    // Max(1) keeps the station level and output amount at least 1, even when the
                    // vanilla recipe holds 0.
                    RecipeKeeper.Make(db, Ours, b.Prefab, cost, b.Recipe,
                        old?.m_craftingStation != null ? old.m_craftingStation.name : FishTables.PrepTable,
                        old != null ? Mathf.Max(1, old.m_minStationLevel) : 1,
                        old != null ? Mathf.Max(1, old.m_amount) : 20, FishingCfg.Baits.Value);
                }
                // Recipes may change after the player has learned them, so the known-recipe list
                // and any open crafting panel are refreshed.
                RecipeKeeper.Refresh();
            }
            catch (System.Exception e) { FeelGoodPlugin.Log.LogWarning("Could not set up the prime bait recipes: " + e.Message); }
        }

        /// <summary>ObjectDB が作られた後に作り方を当てる。</summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class AddToObjectDB
        {
            /// <summary>
            /// Priority.Last places this after other postfixes on ObjectDB.Awake.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix() { ApplyConfig(); }
        }

        /// <summary>世界の開始の時にも当て直す。</summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class ApplyOnWorldStart
        {
            private static void Postfix() { ApplyConfig(); }
        }

        /// <summary>釣りの餌かどうか。</summary>
        public static bool IsBait(ItemDrop.ItemData item)
        {
            // Bait means ammo item type with the fishing-bait ammo type. Both must match, and null
            // items or null shared data give false.
            return item?.m_shared != null && item.m_shared.m_ammoType == AmmoType && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo;
        }

        /// <summary>プライム餌が有効で、これがプライム餌かどうか。</summary>
        public static bool IsPrime(string prefab)
        {
            // Returns false for every prefab while premium baits are switched off in the
            // configuration.
            return FishingCfg.Baits.Value && FishTables.PrimeOf(prefab) != null;
        }

        /// <summary>餌としての値。プライム以外の餌は 1、餌でなければ 0。</summary>
        public static float FoodValue(ItemDrop.ItemData item)
        {
            // Non-bait gives 0. Bait that is not premium gives 1. Premium bait gives the
            // PondPrimeFood setting. Unlike IsPrime, this does not check whether premium baits are
            // enabled.
            return IsBait(item)
                ? FishTables.PrimeOf(item.m_dropPrefab != null ? item.m_dropPrefab.name : "") == null ? 1f : FishingCfg.PondPrimeFood.Value
                : 0f;
        }
    }

    /// <summary>
    /// 作り方を ObjectDB の一覧に直接置き、同じ Recipe を使い回す。
    /// </summary>
    internal static class RecipeKeeper
    {
        public static Recipe Make(ObjectDB db, Dictionary<string, Recipe> ours, string prefab, string cost,
                                  string fallback, string station, int level, int amount, bool enabled)
        {
            GameObject product = db.GetItemPrefab(prefab);
            if (product == null) return null;

            List<Piece.Requirement> resources = new List<Piece.Requirement>();
            bool bad = false;
            // A single unknown item name stops parsing and marks the whole cost as bad.
            foreach ((string item, int count) in FishTables.ParseCost(cost))
            {
                ItemDrop itemDrop = db.GetItemPrefab(item)?.GetComponent<ItemDrop>();
                if (itemDrop == null) { bad = true; break; }
                resources.Add(new Piece.Requirement { m_resItem = itemDrop, m_amount = count, m_recover = true });
            }
            // 書き方を間違えてレシピごと失われるより、初期値で作れるままにする。
            if (bad || resources.Count == 0)
            {
                FeelGoodPlugin.Log.LogWarning($"{prefab}: recipe \"{cost}\" has an unknown item or nothing in it; using the default.");
                resources.Clear();
                // In the fallback, unknown items are silently dropped instead of failing again, so
                // the result can still end up empty.
                foreach ((string item, int count) in FishTables.ParseCost(fallback))
                {
                    ItemDrop itemDrop = db.GetItemPrefab(item)?.GetComponent<ItemDrop>();
                    if (itemDrop != null) resources.Add(new Piece.Requirement { m_resItem = itemDrop, m_amount = count, m_recover = true });
                }
            }

            CraftingStation craftingStation = null;
            if (!string.IsNullOrEmpty(station))
            {
                // The station is looked up in ZNetScene first, then through Jotunn's
                // PrefabManager. If neither has it, the station stays null.
                GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(station) : null;
                if (p == null) p = PrefabManager.Instance.GetPrefab(station);
                craftingStation = p != null ? p.GetComponent<CraftingStation>() : null;
            }

            // A recipe is created only on first use, or when the stored entry is null. Later calls
            // overwrite this same object's fields.
            if (!ours.TryGetValue(prefab, out Recipe recipe) || recipe == null)
            {
                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + prefab;
                recipe.hideFlags = HideFlags.DontUnloadUnusedAsset;
                ours[prefab] = recipe;
            }
            recipe.m_item = product.GetComponent<ItemDrop>();
            recipe.m_amount = amount;
            recipe.m_craftingStation = craftingStation;
            recipe.m_minStationLevel = level;
            recipe.m_resources = resources.ToArray();
            // The recipe is active only when it is enabled in the configuration, its station was
            // found and it has at least one ingredient.
            recipe.m_enabled = enabled && craftingStation != null && resources.Count > 0;
            // The Contains check keeps repeated applications from adding the same recipe to
            // ObjectDB twice.
            if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
            return recipe;
        }

        /// <summary>いま持っている作り方の一覧を作り直す。ワークベンチを開いていればその一覧も。</summary>
        public static void Refresh()
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            // Without a local player, for example before a world is loaded, there is nothing to
            // refresh.
            me.UpdateKnownRecipesList();
            if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.UpdateCraftingPanel(false);
        }
    }
}
