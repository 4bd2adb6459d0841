/*
 * Plugin entry point. Awake stores static handles to the instance, logger and plugin folder, then
 * binds each feature's config. It then registers translations, creates items and pieces, patches
 * every Harmony patch in the assembly and starts a self-test; OnDestroy removes the patches. Order
 * matters: Log and PluginDir are set before anything that may use them, and translations are
 * registered before items and pieces.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace FeelGood
{
    /// <summary>
    /// Feel Good: Quality of Life — quality-of-life pack for Valheim.
    /// Binds configuration, registers localization, items and pieces,
    /// and applies the Harmony patches.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class FeelGoodPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "zap.feelgood";
        public const string PluginName = "Feel Good: Quality of Life";
        public const string PluginVersion = "1.2.0";

        private Harmony _harmony;

        public static FeelGoodPlugin Instance { get; private set; }
        public static string PluginDir { get; private set; }
        public static ManualLogSource Log { get; private set; }

        /// <summary>
        /// Before Awake sets PluginDir, the null falls back to an empty string, so
        /// AssetPath("icon.png") yields the relative path Assets/icon.png.
        /// </summary>
        public static string AssetPath(string fileName)
        {
            return Path.Combine(PluginDir ?? "", "Assets", fileName);
        }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Info.Location is the plugin assembly's file path, so its directory becomes the base
            // folder for AssetPath.
            PluginDir = Path.GetDirectoryName(Info.Location);

            Cfg.Bind(Config);
            Follow.FollowCfg.Bind(Config);
            Runes.RuneCircleCfg.Bind(Config);
            Fishing.FishingCfg.Bind(Config);

            // Localization first so every localized name/description resolves.
            Lang.Register();
            Fishing.FishingLang.Register();

            Pieces.Init();
            Pieces.InitTransmorph();

            Quiver.QuiverItems.Init();
            Camp.CampItems.Init();
            Diary.DiaryItem.Init();
            Runes.RuneCirclePiece.Init();
            Fishing.Net.NetItem.Init();
            Fishing.Bait.BaitItems.Init();
            Fishing.Recipes.DishItems.Init();
            Fishing.Farm.FishPondPiece.Init();

            // The Harmony id is the plugin GUID, so UnpatchAll with it later removes only patches
            // made under this id.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(FeelGoodPlugin).Assembly);

            Dev.SelfTest.TryStart(gameObject);
        }

        private void OnDestroy()
        {
            // The null check covers the case where Awake threw before the Harmony instance was
            // created.
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }
}
