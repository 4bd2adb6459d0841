/*
 * Registers four quiver items, cloned from the vanilla item named in BasePrefab, and keeps their
 * recipes and skill bonuses matched to the configuration. Init fills the tier lookup and hooks the
 * events. When the vanilla prefabs become available, Add builds each tier through AddOne and then
 * runs ApplyConfig. AddOne strips the clone, adds a ground model, a hidden back model, the item
 * data, an icon and an equip status effect. ApplyConfig rewrites the skill modifiers on the stored
 * effects and, once ObjectDB holds items, each quiver recipe's requirements, station, level and
 * enabled flag. It runs again on config sync, on setting changes and at every world start, and the
 * tier queries here are what the quiver patches read.
 */
using System;
using System.Collections.Generic;
using FeelGood.Camp;
using FeelGood.Gameplay;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FeelGood.Quiver
{
    /// <summary>
    /// Quivers — worn as a utility item, they give the inventory a quiver row
    /// that arrows are drawn from first. Four tiers, each with its own recipe,
    /// capacity and bonuses.
    /// </summary>
    public static class QuiverItems
    {
        /// <summary>
        /// The index in this array is the tier, 0 to 3, used by every other per-tier array and by
        /// every Cfg.Quiver* list, so those lists need at least this many entries.
        /// </summary>
        public static readonly string[] Prefabs =
            { "fg_quiver_1", "fg_quiver_2", "fg_quiver_3", "fg_quiver_4" };

        /// <summary>Weight of an empty quiver in kg, per tier.</summary>
        public static readonly float[] Weight = { 1f, 1.5f, 1.5f, 2f };

        /// <summary>Vanilla item cloned for every quiver.</summary>
        private const string BasePrefab = "BeltStrength";

        /// <summary>
        /// Filled by AddOne, one slot per tier, and left null for any tier whose registration
        /// returned early or threw.
        /// </summary>
        private static readonly GameObject[] _prefabs = new GameObject[Prefabs.Length];
        private static readonly SE_Stats[] _effects = new SE_Stats[Prefabs.Length];

        /// <summary>
        /// Out-of-range tiers, including the -1 that TierOf returns for non-quivers, give null
        /// instead of throwing.
        /// </summary>
        public static GameObject Prefab(int tier) =>
            tier >= 0 && tier < _prefabs.Length ? _prefabs[tier] : null;

        public static SE_Stats Effect(int tier) =>
            tier >= 0 && tier < _effects.Length ? _effects[tier] : null;

        /// <summary>
        /// Maps the "$fg_quiver_N" token that AddOne sets as the item's name to its tier, so
        /// quivers are recognised by their shared name alone.
        /// </summary>
        private static readonly Dictionary<string, int> TierByToken =
            new Dictionary<string, int>();

        public static void Init()
        {
            // Filled before any hook is added, so TierOf already works when Init returns, even
            // before the items exist.
            for (int i = 0; i < Prefabs.Length; i++)
                TierByToken["$" + Prefabs[i]] = i;

            // Add unsubscribes itself in its finally block, so registration runs at most once.
            PrefabManager.OnVanillaPrefabsAvailable += Add;
            // Every handler reapplies all four tiers, not only the one whose setting changed.
            SynchronizationManager.OnConfigurationSynchronized += (_, __) => ApplyConfig();
            Cfg.Quivers.SettingChanged += (_, __) => ApplyConfig();
            for (int i = 0; i < Prefabs.Length; i++)
            {
                Cfg.QuiverRecipe[i].SettingChanged += (_, __) => ApplyConfig();
                Cfg.QuiverStation[i].SettingChanged += (_, __) => ApplyConfig();
                Cfg.QuiverStationLevel[i].SettingChanged += (_, __) => ApplyConfig();
                Cfg.QuiverSkill[i].SettingChanged += (_, __) => ApplyConfig();
            }
        }

        /// <summary>Quiver tier of an item, -1 when it is not one.</summary>
        public static int TierOf(ItemDrop.ItemData item)
        {
            // A null item or a null name counts as not a quiver.
            if (item == null || item.m_shared?.m_name == null) return -1;
            return TierByToken.TryGetValue(item.m_shared.m_name, out int tier) ? tier : -1;
        }

        public static bool IsQuiver(ItemDrop.ItemData item) => TierOf(item) >= 0;

        /// <summary>How many arrow stacks the quiver of <paramref name="tier"/> holds,
        /// clamped to 1..8.</summary>
        public static int Capacity(int tier) =>
            tier >= 0 ? Mathf.Clamp(Cfg.QuiverCapacity[tier].Value, 1, 8) : 0;

        /// <summary>The share of every arrow's weight that is left in the quiver — 1.0
        /// when it removes none or quivers are off.</summary>
        public static float ArrowWeightFactor(int tier)
        {
            // Example: a configured 40 gives 1 - 40/100 = 0.6, so arrows keep 60 % of their
            // weight; 150 clamps to 0 and -10 clamps to 1.
            if (tier < 0 || !Cfg.Quivers.Value) return 1f;
            return 1f - Mathf.Clamp(Cfg.QuiverArrowWeight[tier].Value, 0f, 100f) / 100f;
        }

        /// <summary>The share of a bow's stamina drain that is left — 1.0
        /// when it removes none or quivers are off.</summary>
        public static float DrawStaminaFactor(int tier)
        {
            if (tier < 0 || !Cfg.Quivers.Value) return 1f;
            // The clamp at 90 always keeps at least 10 % of the drain: a configured 120 gives 1 -
            // 90/100 = 0.1.
            return 1f - Mathf.Clamp(Cfg.QuiverDrawStamina[tier].Value, 0f, 90f) / 100f;
        }

        public static void ApplyConfig()
        {
            for (int i = 0; i < Prefabs.Length; i++)
            {
                // Effects exist only after AddOne, so before registration this loop changes
                // nothing.
                SE_Stats fx = _effects[i];
                if (fx != null)
                {
                    // Switching quivers off sets the bonus on the existing effect to zero instead
                    // of removing the effect, so a worn quiver keeps an effect with no skill
                    // change.
                    float v = Cfg.Quivers.Value ? Cfg.QuiverSkill[i].Value : 0f;
                    fx.m_skillLevel = Skills.SkillType.Bows;       fx.m_skillLevelModifier = v;
                    fx.m_skillLevel2 = Skills.SkillType.Crossbows; fx.m_skillLevelModifier2 = v;
                }
            }
            // Until ObjectDB is populated there are no recipes to edit; the Game.Start patch runs
            // this again once a world starts.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return;
            for (int i = 0; i < Prefabs.Length; i++)
                try
                {
                    string name = Prefabs[i];
                    // Matches the recipe whose crafted item's prefab name is this tier's prefab
                    // name; a tier with no such recipe is skipped.
                    Recipe recipe = ObjectDB.instance.m_recipes.Find(
                        r => r != null && r.m_item != null && r.m_item.name == name);
                    if (recipe == null) continue;

                    var reqs = new List<Piece.Requirement>();
                    foreach (RequirementConfig rc in RecipeOf(i))
                    {
                        // Unknown item names are logged and dropped, so a partly wrong recipe
                        // still applies its valid entries.
                        var drop = ObjectDB.instance.GetItemPrefab(rc.Item)?.GetComponent<ItemDrop>();
                        if (drop == null)
                        {
                            FeelGoodPlugin.Log.LogWarning(
                                $"{name} recipe: unknown item '{rc.Item}'.");
                            continue;
                        }
                        reqs.Add(new Piece.Requirement
                        {
                            m_resItem = drop, m_amount = rc.Amount, m_recover = true,
                        });
                    }
                    // When no entry resolves, the recipe keeps its previous resources instead of
                    // becoming free.
                    if (reqs.Count > 0) recipe.m_resources = reqs.ToArray();

                    // A null or blank setting clears the station, so the quiver is crafted without
                    // one.
                    string station = (Cfg.QuiverStation[i].Value ?? "").Trim();
                    if (station.Length == 0)
                        recipe.m_craftingStation = null;
                    else
                    {
                        // Scene prefabs are searched first, then PrefabManager; if neither knows
                        // the name, only a warning is logged and the previous station stays.
                        CraftingStation st = ZNetScene.instance != null
                            ? ZNetScene.instance.GetPrefab(station)?.GetComponent<CraftingStation>()
                            : null;
                        if (st == null)
                            st = PrefabManager.Instance.GetPrefab(station)?.GetComponent<CraftingStation>();
                        if (st != null)
                            recipe.m_craftingStation = st;
                        else
                            FeelGoodPlugin.Log.LogWarning(
                                $"{name}: unknown crafting station '{station}'.");
                    }
                    // Levels below 1 are raised to 1.
                    recipe.m_minStationLevel = Math.Max(1, Cfg.QuiverStationLevel[i].Value);
                    // When quivers are off the recipe stays registered but is disabled, and the
                    // next run of ApplyConfig can enable it again.
                    recipe.m_enabled = Cfg.Quivers.Value;
                }
                catch (Exception ex)
                {
                    // A failure in one tier is logged and the remaining tiers are still applied.
                    FeelGoodPlugin.Log.LogWarning(
                        $"Could not apply the recipe of {Prefabs[i]}: {ex.Message}");
                }
        }

        /// <summary>
        /// Falls back to the built-in default recipe whenever the configured string parses to no
        /// entries at all, with a warning naming the prefab.
        /// </summary>
        private static List<RequirementConfig> RecipeOf(int i)
        {
            List<RequirementConfig> recipe = Pieces.ParseRecipe(Cfg.QuiverRecipe[i].Value, Prefabs[i]);
            if (recipe.Count > 0) return recipe;
            FeelGoodPlugin.Log.LogWarning(
                $"No valid entry in the recipe of {Prefabs[i]}; using the default.");
            return Pieces.ParseRecipe(Cfg.QuiverDefaultRecipe[i], Prefabs[i]);
        }

        /// <summary>Registers the quivers once the vanilla prefabs are available.</summary>
        private static void Add()
        {
            // An exception stops the tiers that have not yet been built, and the finally block
            // still unhooks Add, so it is not retried.
            try
            {
                for (int i = 0; i < Prefabs.Length; i++) AddOne(i);
                ApplyConfig();
            }
            catch (Exception e)
            {
                FeelGoodPlugin.Log.LogError("Could not register the quivers: " + e);
            }
            finally
            {
                PrefabManager.OnVanillaPrefabsAvailable -= Add;
            }
        }

        /// <summary>
        /// The order matters: the clone is stripped of children and colliders before the new parts
        /// go in, the effect is created before AddItem, and _prefabs[i] is set last, so an early
        /// return leaves that tier null.
        /// </summary>
        private static void AddOne(int i)
        {
            // Without the base prefab nothing can be cloned; each tier logs this and returns.
            if (PrefabManager.Instance.GetPrefab(BasePrefab) == null)
            {
                FeelGoodPlugin.Log.LogError("No BeltStrength; no quivers.");
                return;
            }

            // The Name token set here is the key TierByToken matches, and the station and level
            // are read from the same settings ApplyConfig later uses.
            var cfg = new ItemConfig
            {
                Name = "$" + Prefabs[i],
                Description = "$" + Prefabs[i] + "_desc",
                CraftingStation = (Cfg.QuiverStation[i].Value ?? "").Trim(),
                MinStationLevel = Math.Max(1, Cfg.QuiverStationLevel[i].Value),
                Amount = 1,
            };
            foreach (RequirementConfig rc in RecipeOf(i)) cfg.AddRequirement(rc);

            var item = new CustomItem(Prefabs[i], BasePrefab, cfg);
            if (item.ItemPrefab == null)
            {
                FeelGoodPlugin.Log.LogError($"Cloning {BasePrefab} failed; no {Prefabs[i]}.");
                return;
            }
            GameObject go = item.ItemPrefab;
            // On a headless instance no meshes or icon are built, but the empty model and anchor
            // objects, the collider and the item data still are.
            bool headless = GUIManager.IsHeadless();
            Transform root = go.transform;
            // Counting down because DestroyImmediate removes each child at once, which would shift
            // the indexes of a forward loop.
            for (int c = root.childCount - 1; c >= 0; c--)
                UnityEngine.Object.DestroyImmediate(root.GetChild(c).gameObject);
            // Removes the base item's colliders so the box collider added below is the only one on
            // the root.
            foreach (Collider col in go.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(col);
            int layer = go.layer;

            // The tube lying on the ground…
            var model = new GameObject("model");
            model.transform.SetParent(root, false);
            if (!headless)
            {
                // Build makes the tube upright along Y; turning it 90 degrees about Z lays it
                // along X, and the offset of 0.28 puts the 0.56 tube between x = -0.28 and x =
                // 0.28.
                Transform t = QuiverModel.Build(model.transform, i);
                t.localRotation = Quaternion.Euler(0f, 0f, 90f);
                t.localPosition = new Vector3(0.28f, 0.06f, 0f);
            }
            SetLayer(model, layer);

            // The box spans x -0.38 to 0.38 and y 0 to 0.12, which covers the laid tube and much
            // of the arrows standing out past its mouth.
            var box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.06f, 0f);
            box.size = new Vector3(0.76f, 0.12f, 0.14f);

            // …and the same tube on the player's back.
            var anchor = new GameObject("attach_" + QuiverOnBack.Bone);
            anchor.transform.SetParent(root, false);
            if (!headless)
            {
                var quiver = new GameObject("quiver");
                quiver.transform.SetParent(anchor.transform, false);
                QuiverModel.Build(quiver.transform, i);
                quiver.AddComponent<QuiverOnBack>();
            }
            // Kept inactive so the back copy does not show on the item's own prefab.
            anchor.SetActive(false);

            // Clears what the cloned item brings with it: set bonus, armor, movement change,
            // durability, repair, value and adrenaline. This leaves a single, unstackable,
            // quality-1 utility item with its tier's weight.
            ItemDrop.ItemData.SharedData s = item.ItemDrop.m_itemData.m_shared;
            s.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            s.m_setStatusEffect = null;
            s.m_setName = "";
            s.m_setSize = 0;
            s.m_weight = Weight[i];
            s.m_teleportable = true;
            s.m_maxQuality = 1;
            s.m_maxStackSize = 1;
            s.m_useDurability = false;
            s.m_canBeReparied = false;
            s.m_armor = 0f;
            s.m_armorPerLevel = 0f;
            s.m_movementModifier = 0f;
            s.m_value = 0;
            s.m_maxAdrenaline = 0f;
            s.m_fullAdrenalineSE = null;
            // A failed render returns null, and the clone then keeps the icons of the base item.
            Sprite icon = headless ? null : RenderIcon(i);
            if (icon != null) s.m_icons = new[] { icon };

            // Wearing the quiver raises the bow and crossbow skills.
            var fx = ScriptableObject.CreateInstance<SE_Stats>();
            fx.name = "fg_se_quiver_" + (i + 1);
            fx.m_name = "$" + Prefabs[i];
            fx.m_icon = icon;
            fx.m_skillLevel = Skills.SkillType.Bows;
            fx.m_skillLevelModifier = Cfg.QuiverSkill[i].Value;
            fx.m_skillLevel2 = Skills.SkillType.Crossbows;
            fx.m_skillLevelModifier2 = Cfg.QuiverSkill[i].Value;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(fx, fixReference: false));
            s.m_equipStatusEffect = fx;
            // Stored so ApplyConfig can later change the modifiers on this same effect object.
            _effects[i] = fx;

            ItemManager.Instance.AddItem(item);
            _prefabs[i] = go;
        }

        /// <summary>
        /// Builds a temporary model tilted 38 degrees, renders it once to a 128 by 128 sprite
        /// without the render cache, and always destroys the holder in finally, whether the render
        /// succeeds or fails.
        /// </summary>
        private static Sprite RenderIcon(int tier)
        {
            GameObject holder = null;
            try
            {
                // The tube tilted on its side.
                holder = new GameObject("fg_quiver_icon");
                var model = new GameObject("m");
                model.transform.SetParent(holder.transform, false);
                model.transform.localRotation = Quaternion.Euler(0f, 0f, -38f);
                QuiverModel.Build(model.transform, tier, icon: true);

                return RenderManager.Instance.Render(new RenderManager.RenderRequest(holder)
                {
                    // A little turned so the feathers do not run straight
                    // into the edge of the icon.
                    Rotation = Quaternion.Euler(8f, 20f, 0f),
                    Width = 128, Height = 128,
                    ParticleSimulationTime = -1f,
                    UseCache = false,
                });
            }
            catch (Exception e)
            {
                FeelGoodPlugin.Log.LogWarning("Quiver icon failed: " + e.Message);
                return null;
            }
            finally
            {
                if (holder != null) UnityEngine.Object.DestroyImmediate(holder);
            }
        }

        /// <summary>
        /// Recurses through every descendant, so all the generated parts end up on the same layer
        /// as the item.
        /// </summary>
        private static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform c in go.transform) SetLayer(c.gameObject, layer);
        }

        /// <summary>Applies the configuration again when a world starts.</summary>
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class ApplyOnWorldStart
        {
            /// <summary>
            /// ApplyConfig returns early while ObjectDB is empty, so running it here covers the
            /// first world load and every later one.
            /// </summary>
            private static void Postfix() => ApplyConfig();
        }
    }
}
