/*
 * Registers the tailor's dummy once vanilla prefabs are available. It clones the first armour
 * stand found, swaps the stand's ArmorStand for a TransmorphStation, and reuses ParseRecipe,
 * RenderIcon and AddSnapPoints from the other part of Pieces. Its recipe and station follow the
 * config on change, on synchronization and at game start. TransmorphRegistered links registration
 * to those updates, and updates do nothing until it is set and ObjectDB holds items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FeelGood
{
    // The tailor's dummy: an armour stand clone that carries a TransmorphStation instead of
    // the vanilla stand component, with its own recipe and crafting station from the config.
    public static partial class Pieces
    {
        /// <summary>
        /// Prefab id of the dummy, also used as its name in recipe warnings.
        /// </summary>
        public const string TransmorphPrefab = "fg_transmorph_dummy";

        // Registered prefab, for ApplyTransmorphConfig.
        public static GameObject TransmorphRegistered;

        // The plain armour stand, then either gendered one as back-up.
        private static readonly string[] TransmorphBases =
            { "ArmorStand", "ArmorStand_Male", "ArmorStand_Female" };

        /// <summary>
        /// Must run before vanilla prefabs become available; with Transmorph off nothing is hooked.
        /// </summary>
        public static void InitTransmorph()
        {
            if (!Cfg.Transmorph.Value) return;
            PrefabManager.OnVanillaPrefabsAvailable += AddTransmorph;
            SynchronizationManager.OnConfigurationSynchronized += (_, __) => ApplyTransmorphConfig();
            Cfg.TransmorphRecipe.SettingChanged += (_, __) => ApplyTransmorphConfig();
            Cfg.TransmorphStation.SettingChanged += (_, __) => ApplyTransmorphConfig();
        }

        // From the config entry, the shipped default when it holds no valid part.
        private static List<RequirementConfig> TransmorphRecipeOf()
        {
            var parsed = ParseRecipe(Cfg.TransmorphRecipe.Value, TransmorphPrefab);
            if (parsed.Count > 0) return parsed;

            FeelGoodPlugin.Log.LogWarning($"No valid entry in the recipe of {TransmorphPrefab}; using the default.");
            // The default recipe is parsed the same way as the config entry.
            return ParseRecipe(Cfg.TransmorphDefaultRecipe, TransmorphPrefab);
        }

        // The stand's recipe and station re-read on a change, the Pieces.ApplyConfig rule:
        // one item prefab per resource, unknown names skipped with a warning.
        public static void ApplyTransmorphConfig()
        {
            // Returns early before the dummy exists or before ObjectDB is filled.
            if (TransmorphRegistered == null || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return;
            try
            {
                var piece = TransmorphRegistered.GetComponent<Piece>();
                var resources = new List<Piece.Requirement>();
                foreach (var r in TransmorphRecipeOf())
                {
                    var item = ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>();
                    if (item == null) { FeelGoodPlugin.Log.LogWarning($"{TransmorphPrefab} recipe: unknown item '{r.Item}'."); continue; }
                    resources.Add(new Piece.Requirement { m_resItem = item, m_amount = r.Amount, m_recover = true });
                }
                // When no item resolves, the piece keeps its previous requirements.
                if (resources.Count > 0) piece.m_resources = resources.ToArray();

                var stationName = (Cfg.TransmorphStation.Value ?? "").Trim();
                // An empty station makes the dummy hand-craftable; an unknown name keeps the old
                // station and logs a warning.
                if (stationName.Length == 0)
                {
                    piece.m_craftingStation = null;
                }
                else
                {
                    var station = ZNetScene.instance != null
                        ? ZNetScene.instance.GetPrefab(stationName)?.GetComponent<CraftingStation>()
                        : null;
                    if (station != null) piece.m_craftingStation = station;
                    else FeelGoodPlugin.Log.LogWarning($"{TransmorphPrefab}: unknown crafting station '{stationName}'.");
                }
            }
            catch (Exception e) { FeelGoodPlugin.Log.LogWarning($"Could not apply the recipe of {TransmorphPrefab}: {e.Message}"); }

            // Refreshes the build menu whether or not the update succeeded.
            if (Player.m_localPlayer != null) Player.m_localPlayer.UpdateAvailablePiecesList();
        }

        // Clones the first armour stand found into the tailor's dummy.
        private static void AddTransmorph()
        {
            try
            {
                // Plain stand first, then the gendered ones; with none found, nothing is
                // registered.
                var baseName = TransmorphBases.FirstOrDefault(n => PrefabManager.Instance.GetPrefab(n) != null);
                if (baseName == null) { FeelGoodPlugin.Log.LogError("No armour stand to build the tailor's dummy from."); return; }

                var baseStand = PrefabManager.Instance.GetPrefab(baseName);
                var config = new PieceConfig
                {
                    Name = "$fg_tm_station",
                    Description = "$fg_tm_station_desc",
                    PieceTable = "Hammer",
                    Category = Category,
                    CraftingStation = (Cfg.TransmorphStation.Value ?? "").Trim(),
                    Icon = RenderIcon(baseStand, 128),
                };
                foreach (var req in TransmorphRecipeOf()) config.AddRequirement(req);

                var custom = new CustomPiece(TransmorphPrefab, baseName, config);
                if (custom.PiecePrefab == null) { FeelGoodPlugin.Log.LogError($"Cloning {baseName} failed."); return; }

                SetupTransmorph(custom.PiecePrefab);
                // A blank station in the config clears any station the clone carried from its
                // base.
                if (string.IsNullOrWhiteSpace(Cfg.TransmorphStation.Value)) custom.Piece.m_craftingStation = null;
                PieceManager.Instance.AddPiece(custom);
                // Set only after AddPiece, so config updates reach only a dummy that was added.
                TransmorphRegistered = custom.PiecePrefab;

                FeelGoodPlugin.Log.LogInfo($"Tailor's dummy cloned from {baseName}.");
            }
            catch (Exception e) { FeelGoodPlugin.Log.LogError($"Could not register the tailor's dummy: {e}"); }
            finally { PrefabManager.OnVanillaPrefabsAvailable -= AddTransmorph; }
        }

        private static void SetupTransmorph(GameObject prefab)
        {
            var piece = prefab.GetComponent<Piece>();
            piece.m_canRotate = true;
            piece.m_canBeRemoved = true;
            piece.m_comfort = 0;
            piece.m_isUpgrade = false;

            // Added before the stand's component is removed, so its fields can be copied over.
            var station = prefab.AddComponent<TransmorphStation>();

            // Hand the stand's pose animator, start pose and effects to the station, hide the
            // stand's supports, then remove the vanilla component.
            var vanilla = prefab.GetComponent<ArmorStand>();
            if (vanilla != null)
            {
                station.m_poseAnimator = vanilla.m_poseAnimator;
                // The start pose is clamped into 0 to count - 1: a start pose of 5 with 3 poses
                // becomes 2, and with no poses it is 0.
                station.m_pose = Mathf.Clamp(vanilla.m_startPose, 0, Mathf.Max(0, vanilla.m_poseCount - 1));
                station.m_useEffects = vanilla.m_effects;
                foreach (var s in vanilla.m_supports)
                    foreach (var go in s.m_supports)
                        if (go != null) go.SetActive(false);
                // Removed at once on the prefab, so every placed dummy carries only the
                // TransmorphStation.
                UnityEngine.Object.DestroyImmediate(vanilla);
            }

            // No vanilla switches on the dummy.
            foreach (var s in prefab.GetComponentsInChildren<Switch>(true)) UnityEngine.Object.DestroyImmediate(s);

            // The same snap points as the calm posts.
            Pieces.AddSnapPoints(prefab);
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class ApplyTransmorphOnWorldStart
        {
            /// <summary>
            /// Applies the dummy's config once ObjectDB is filled at game start.
            /// </summary>
            private static void Postfix() { ApplyTransmorphConfig(); }
        }
    }
}
