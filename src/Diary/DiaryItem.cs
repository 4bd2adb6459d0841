/*
 * Registers the diary as an item cloned from LeatherScraps, keeps its recipe in step with
 * configuration, and stores ownership and written pages in each item's custom data. Init hooks
 * prefab availability, which runs AddItem once and then ApplyConfig. Config sync, setting changes
 * and world start rerun ApplyConfig against the live ObjectDB. Pages live as one serialized string
 * per item, so every read parses it whole and every write rewrites it. Harmony patches make using
 * the book open the diary panel, and add the owner, page count and waiting drafts to its tooltip.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using FeelGood.Camp;
using FeelGood.Diary.Core;

namespace FeelGood.Diary
{
    /// A small craftable book the player carries and writes his days into.
    public static class DiaryItem
    {
        public const string Prefab = "fg_diary";
        public const string Token = "$fg_diary";
        /// <summary>
        /// Keys into the item's m_customData dictionary, read and written by the methods below;
        /// renaming one orphans the values already stored in saves.
        /// </summary>
        public const string KeyOwner = "zap.feelgood.diary.owner";
        public const string KeyOwnerName = "zap.feelgood.diary.ownername";
        public const string KeyPages = "zap.feelgood.diary.pages";

        /// <summary>
        /// Write refuses the 121st page; MaxChars is the text limit handed to DiaryStore.Clean for
        /// each page.
        /// </summary>
        public const int MaxEntries = 120;
        public const int MaxChars = 2000;

        // The item is cloned from this one; its own look is built over it below.
        private const string BasePrefab = "LeatherScraps";

        /// <summary>
        /// Stays null if the base prefab is missing or cloning fails, and is set only after the
        /// item is registered.
        /// </summary>
        private static GameObject _prefab;
        public static GameObject PrefabObject => _prefab;

        public static void Init()
        {
            // Add unsubscribes itself after its first run, so the item is registered once, while
            // the recipe handlers below stay attached for every resync or setting change.
            PrefabManager.OnVanillaPrefabsAvailable += Add;
            SynchronizationManager.OnConfigurationSynchronized += (_, __) => ApplyConfig();
            Cfg.Diary.SettingChanged += (_, __) => ApplyConfig();
            Cfg.DiaryRecipe.SettingChanged += (_, __) => ApplyConfig();
            Cfg.DiaryStation.SettingChanged += (_, __) => ApplyConfig();
            Cfg.DiaryStationLevel.SettingChanged += (_, __) => ApplyConfig();
        }

        /// <summary>
        /// Matched by the shared name token, so any item whose shared data carries that token
        /// counts as a diary.
        /// </summary>
        public static bool IsDiary(ItemDrop.ItemData item) =>
            item?.m_shared != null && item.m_shared.m_name == Token;

        // --- ownership ---
        //
        // m_crafterID is what vanilla "crafter shown" compares against, and it
        // has to keep that job – so the book keeps its own record alongside.
        // A book without one falls back to the crafter, which is what every
        // book carries until somebody writes in it.

        public static long OwnerId(ItemDrop.ItemData item)
        {
            if (item == null) return 0L;
            // A stored owner wins; a missing or unparsable value falls back to the crafter ID,
            // e.g. a fresh book crafted by player 42 reports 42 until Claim writes its own record.
            if (item.m_customData.TryGetValue(KeyOwner, out var s) && long.TryParse(s, out var id)) return id;
            return item.m_crafterID;
        }

        public static string OwnerName(ItemDrop.ItemData item)
        {
            if (item == null) return "";
            // An empty stored name counts as absent, so the crafter's name is used; the result is
            // never null.
            if (item.m_customData.TryGetValue(KeyOwnerName, out var s) && !string.IsNullOrEmpty(s)) return s;
            return item.m_crafterName ?? "";
        }

        public static bool IsOwner(ItemDrop.ItemData item, Player p) =>
            item != null && p != null && OwnerId(item) == p.GetPlayerID();

        /// Whoever writes in a book owns it. An unclaimed book takes its first
        /// writer as owner; one that already has one keeps it, so swapping a
        /// book in a chest and rewriting it does not steal it.
        public static void Claim(ItemDrop.ItemData item, Player p)
        {
            if (item == null || p == null) return;
            // Three cases: no record and no crafter (ID 0) gives the book to p; a crafter but no
            // record pins the crafter as owner, so a different first writer gains nothing; an
            // existing record is left alone.
            if (OwnerId(item) == 0) item.m_customData[KeyOwner] = p.GetPlayerID().ToString();
            else if (!item.m_customData.ContainsKey(KeyOwner)) item.m_customData[KeyOwner] = OwnerId(item).ToString();

            // The name only while this player really is the owner; otherwise it
            // stays whatever the real owner wrote.
            if (IsOwner(item, p) && !item.m_customData.ContainsKey(KeyOwnerName)) item.m_customData[KeyOwnerName] = p.GetPlayerName();
        }

        // --- pages ---

        public static List<DiaryEntry> Pages(ItemDrop.ItemData item) =>
            item != null && item.m_customData.TryGetValue(KeyPages, out var raw)
                ? DiaryStore.ReadEntries(raw)
                : new List<DiaryEntry>();

        /// <summary>
        /// Parses the whole stored log on each call just to count it.
        /// </summary>
        public static int PageCount(ItemDrop.ItemData item) => Pages(item).Count;

        /// Adds a page to the book's log. Rejected once MaxEntries is reached, so a
        /// book cannot grow without bound in a save file. Returns whether the
        /// page was written.
        public static bool Write(ItemDrop.ItemData item, DiaryEntry entry)
        {
            // Read-modify-write: the stored string is parsed, the page appended and the full list
            // serialized back.
            var pages = Pages(item);
            // At 120 pages the call returns false and neither the item nor the entry is changed.
            if (pages.Count >= MaxEntries) return false;
            entry.Text = DiaryStore.Clean(entry.Text, MaxChars);
            // A timestamp set by the caller is kept; zero means unset and becomes the current UTC
            // ticks.
            if (entry.Written == 0) entry.Written = DateTime.UtcNow.Ticks;
            pages.Add(entry);
            item.m_customData[KeyPages] = DiaryStore.WriteEntries(pages);
            return true;
        }

        /// Whether `p` is carrying one of his own books.
        public static bool CarriesOwn(Player p)
        {
            if (p == null) return false;
            // Books owned by someone else are ignored, so carrying a friend's book does not bring
            // the day reminder in DiaryLog.
            foreach (var it in p.GetInventory().GetAllItems())
                if (IsDiary(it) && IsOwner(it, p)) return true;
            return false;
        }

        // --- config-driven prefab state ---

        /// Re-reads the config into the item's recipe. Runs on every
        /// client too: the crafting UI shows what the local ObjectDB says.
        public static void ApplyConfig()
        {
            // Does nothing while ObjectDB is absent or empty; Add and the world-start patch run it
            // again later.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return;
            try
            {
                // Finds the recipe registered for the prefab by its name; without one nothing is
                // changed.
                var recipe = ObjectDB.instance.m_recipes.Find(x => x != null && x.m_item != null && x.m_item.name == Prefab);
                if (recipe == null) return;

                var reqs = new List<Piece.Requirement>();
                foreach (var rc in RecipeOf())
                {
                    var comp = ObjectDB.instance.GetItemPrefab(rc.Item)?.GetComponent<ItemDrop>();
                    // An unknown item name is logged and skipped, so one typo drops one ingredient
                    // rather than the whole recipe.
                    if (comp == null) { FeelGoodPlugin.Log.LogWarning($"fg_diary recipe: unknown item '{rc.Item}'."); continue; }
                    reqs.Add(new Piece.Requirement { m_resItem = comp, m_amount = rc.Amount, m_recover = true });
                }
                // If no ingredient resolves, the previous requirements stay in place instead of
                // making the book free.
                if (reqs.Count > 0) recipe.m_resources = reqs.ToArray();

                var stationName = (Cfg.DiaryStation.Value ?? "").Trim();
                // A blank setting clears the station: "  " trims to "" and the recipe's station
                // becomes null.
                if (stationName.Length == 0) recipe.m_craftingStation = null;
                else
                {
                    // CraftingStation lives on pieces, so find it via the prefab's own component.
                    var station = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(stationName)?.GetComponent<CraftingStation>() : null;
                    // Tried when ZNetScene is missing or holds no prefab of that name.
                    if (station == null) station = PrefabManager.Instance.GetPrefab(stationName)?.GetComponent<CraftingStation>();
                    // An unresolved name leaves whatever station the recipe already had.
                    if (station != null) recipe.m_craftingStation = station;
                    else FeelGoodPlugin.Log.LogWarning($"fg_diary: unknown crafting station '{stationName}'.");
                }

                // Levels below 1 are raised, e.g. a configured 0 becomes 1; AddItem applies the
                // same clamp.
                recipe.m_minStationLevel = Math.Max(1, Cfg.DiaryStationLevel.Value);
                // Only the recipe is toggled; books that already exist are not touched here.
                recipe.m_enabled = Cfg.Diary.Value;
            }
            catch (Exception e)
            {
                FeelGoodPlugin.Log.LogWarning($"Could not apply the diary recipe: {e.Message}");
            }
        }

        private static List<RequirementConfig> RecipeOf()
        {
            // An empty or wholly invalid setting falls back to the built-in string below, parsed
            // by the same method.
            var reqs = Pieces.ParseRecipe(Cfg.DiaryRecipe.Value, Prefab);
            if (reqs.Count > 0) return reqs;
            FeelGoodPlugin.Log.LogWarning("No valid entry in the recipe of fg_diary; using the default.");
            return Pieces.ParseRecipe(Cfg.DiaryDefaultRecipe, Prefab);
        }

        private static void Add()
        {
            // ApplyConfig follows registration so the first recipe matches current config; finally
            // unsubscribes even when registration throws.
            try { AddItem(); ApplyConfig(); }
            catch (Exception e) { FeelGoodPlugin.Log.LogError($"Could not register the diary: {e}"); }
            finally { PrefabManager.OnVanillaPrefabsAvailable -= Add; }
        }

        private static void AddItem()
        {
            if (PrefabManager.Instance.GetPrefab(BasePrefab) == null)
            {
                FeelGoodPlugin.Log.LogError("No LeatherScraps; no diary.");
                return;
            }

            // Called before DiaryModel.Build, which draws on CampMats materials.
            CampMats.Init();

            var cfg = new ItemConfig
            {
                Name = Token,
                Description = "$fg_diary_desc",
                CraftingStation = (Cfg.DiaryStation.Value ?? "").Trim(),
                MinStationLevel = Math.Max(1, Cfg.DiaryStationLevel.Value),
                Amount = 1
            };
            foreach (var rc in RecipeOf()) cfg.AddRequirement(rc);

            var custom = new CustomItem(Prefab, BasePrefab, cfg);
            if (custom.ItemPrefab == null) { FeelGoodPlugin.Log.LogError("Cloning LeatherScraps failed; no diary."); return; }
            var go = custom.ItemPrefab;

            // A headless server skips meshes and icon rendering, but the collider and item data
            // are still set up, so the item behaves the same there.
            var headless = GUIManager.IsHeadless();
            // The clone's layer is read before its children go, then given to the new model.
            int layer = go.layer;

            // Colliders and children inherited from LeatherScraps are removed so only the book
            // geometry and a collider sized to it remain.
            foreach (var c in go.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
            CampUtil.DestroyChildren(go.transform);

            var model = CampUtil.Child(go.transform, "model", Vector3.zero, Quaternion.identity);
            if (!headless) DiaryModel.Build(model, false);
            CampUtil.SetLayer(model.gameObject, layer);

            var col = go.AddComponent<BoxCollider>();
            // The model stands on y = 0 with its top at Thick, so the box is centred half a
            // thickness up: with Thick 0.066 the centre is 0.033 and the size 0.25 × 0.066 × 0.33,
            // a centimetre wider and longer than the covers.
            col.center = new Vector3(0f, DiaryModel.Thick / 2f, 0f);
            col.size = new Vector3(DiaryModel.Width + 0.01f, DiaryModel.Thick, DiaryModel.Depth + 0.01f);

            var item = custom.ItemDrop;
            item.m_autoDestroy = false;
            var s = item.m_itemData.m_shared;
            s.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            s.m_weight = 1f;
            // One per slot, so each book keeps its own owner and pages in its own custom data.
            s.m_maxStackSize = 1;
            s.m_maxQuality = 1;          // a book is a book; no quality tiers
            s.m_useDurability = false;
            s.m_canBeReparied = false;
            // Carried anywhere, through portals too.
            s.m_teleportable = true;
            s.m_value = 0;
            s.m_questItem = false;

            if (!headless)
            {
                // If rendering fails, the icons cloned from LeatherScraps stay.
                var icon = RenderIcon();
                if (icon != null) s.m_icons = new[] { icon };
            }

            ItemManager.Instance.AddItem(custom);
            _prefab = go;
        }

        private static Sprite RenderIcon()
        {
            GameObject holder = null;
            try
            {
                holder = new GameObject("fg_diary_icon");
                // The holder exists only for this render and is destroyed in finally, on success
                // or failure.
                DiaryModel.Build(CampUtil.Child(holder.transform, "m", Vector3.zero, Quaternion.Euler(0, 0, 0)), true);
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(holder)
                {
                    Rotation = Quaternion.Euler(52f, 0f, 0f) * Quaternion.Euler(0f, 205f, 0f),
                    Width = 128,
                    Height = 128,
                    ParticleSimulationTime = -1f,
                    UseCache = false
                });
            }
            catch (Exception e)
            {
                FeelGoodPlugin.Log.LogWarning($"Diary icon failed: {e.Message}");
                return null;
            }
            finally { if (holder != null) UnityEngine.Object.DestroyImmediate(holder); }
        }

        // --- patches ---

        [HarmonyPatch(typeof(Game), "Start")]
        private static class ApplyOnWorldStart
        {
            /// <summary>
            /// Runs ApplyConfig again at world start, so the recipe follows the current settings
            /// even if earlier calls found no ObjectDB.
            /// </summary>
            private static void Postfix() => ApplyConfig();
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static class UsePatch
        {
            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                // Any other item, or use by anyone but the local player, goes to the vanilla
                // UseItem unchanged.
                if (!IsDiary(item) || __instance != Player.m_localPlayer) return true;
                var p = (Player)__instance;
                // A book absent from the given inventory, or from the player's own when none is
                // given, is swallowed: false skips the vanilla use and no panel opens.
                if (!(inventory ?? p.GetInventory()).ContainsItem(item)) return false;
                DiaryPanel.Open(item);
                // False replaces the vanilla use action with opening the panel.
                return false;
            }
        }

        /// <summary>
        /// The type list selects the GetTooltip overload by its exact signature.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
            new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class TooltipPatch
        {
            private static void Postfix(ItemDrop.ItemData item, bool crafting, ref string __result)
            {
                // The crafting preview keeps the vanilla text.
                if (crafting || !IsDiary(item)) return;
                var sb = new System.Text.StringBuilder(__result);

                var owner = OwnerName(item);
                // Omitted when neither a stored owner name nor a crafter name exists.
                if (!string.IsNullOrEmpty(owner)) sb.Append("\n").Append(Lang.T("fg_diary_tip_owner", owner));

                sb.Append("\n").Append(Lang.T("fg_diary_tip_pages", PageCount(item)));

                var me = Player.m_localPlayer;
                if (me != null && IsOwner(item, me))
                {
                    // The drafts hint shows only to the book's owner and only for a positive count
                    // from DiaryPanel.WaitingDays.
                    int waiting = DiaryPanel.WaitingDays();
                    if (waiting > 0)
                        sb.Append("\n<color=orange>").Append(Lang.T("fg_diary_tip_drafts", waiting)).Append("</color>");
                }

                __result = sb.ToString();
            }
        }
    }
}
