// Stand-in for BepInEx's plugin base and plugin record (BepInEx.BaseUnityPlugin, PluginInfo) and
// the chainloader's table of loaded plugins (BepInEx.Bootstrap.Chainloader).
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public string Location { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    // The constructor does what the chainloader does when it loads a plugin: it reads the
    // BepInPlugin attribute, names the logger after the plugin, and records the plugin in
    // Chainloader.PluginInfos. A host may replace Info, Logger and Config before Awake runs
    // (on an inactive GameObject); otherwise Config is <Paths.ConfigPath>/<GUID>.cfg.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile configFile;

        public PluginInfo Info { get; set; }
        public ManualLogSource Logger { get; set; }

        public ConfigFile Config
        {
            get => configFile ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true, Info.Metadata);
            set => configFile = value;
        }

        public BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location, Instance = this };
            Logger = new ManualLogSource(metadata?.Name ?? GetType().Name);
            if (metadata != null) Bootstrap.Chainloader.PluginInfos[metadata.GUID] = Info;
        }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
