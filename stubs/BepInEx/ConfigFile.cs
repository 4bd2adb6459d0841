// Stand-in for BepInEx's configuration file (BepInEx.Configuration.ConfigFile, ConfigDefinition):
// binds entries, reads an existing .cfg and writes the file back in BepInEx's layout.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public BepInPlugin OwnerMetadata { get; }
        public Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose keys are not bound (yet); they are kept when the file is written.
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        public readonly bool SaveOnInit;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            SaveOnInit = saveOnInit;
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        // Reads the file: values of bound entries are set (a change raises SettingChanged), the
        // others are kept for a later Bind.
        public void Reload()
        {
            var read = new Dictionary<ConfigDefinition, string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                read[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            OrphanedEntries.Clear();
            foreach (KeyValuePair<ConfigDefinition, string> kv in read)
                if (!Entries.ContainsKey(kv.Key)) OrphanedEntries[kv.Key] = kv.Value;
            foreach (KeyValuePair<ConfigDefinition, string> kv in read)
                if (Entries.TryGetValue(kv.Key, out ConfigEntryBase entry)) entry.SetSerializedValue(kv.Value);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (Entries.TryGetValue(configDefinition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            // Any T is accepted here, while BepInEx's Bind throws ArgumentException for a type its
            // TomlTypeConverter cannot convert.
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            Entries[configDefinition] = entry;
            if (OrphanedEntries.TryGetValue(configDefinition, out string text))
            {
                entry.LoadSerializedValue(text);
                OrphanedEntries.Remove(configDefinition);
            }
            if (SaveOnInit) Save();
            return entry;
        }

        public bool ContainsKey(ConfigDefinition key) => Entries.ContainsKey(key);
        public ConfigEntryBase this[ConfigDefinition key] => Entries[key];
        public ConfigEntryBase this[string section, string key] => Entries[new ConfigDefinition(section, key)];

        public void Save()
        {
            var sb = new StringBuilder();
            if (OwnerMetadata != null)
                sb.Append("## Settings file was created by plugin ").Append(OwnerMetadata.Name).Append(" v").Append(OwnerMetadata.Version)
                  .Append('\n').Append("## Plugin GUID: ").Append(OwnerMetadata.GUID).Append("\n\n");
            else
                sb.Append("## Settings file\n\n");
            var lines = Entries.Select(e => (e.Key, Entry: e.Value, Text: e.Value.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(o => (o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
            foreach (var section in lines.GroupBy(l => l.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var l in section.OrderBy(l => l.Key.Key, StringComparer.Ordinal))
                {
                    l.Entry?.WriteDescription(sb);
                    sb.Append(l.Key.Key).Append(" = ").Append(l.Text).Append("\n\n");
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        public void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }
}
