// Stand-in for BepInEx's config entries (BepInEx.Configuration.ConfigEntryBase, ConfigEntry<T>):
// a typed value that converts to and from the file text with the invariant culture.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() => ToText(BoxedValue);

        // Sets the value from file text, as a change; text that does not convert leaves the value as it is.
        public void SetSerializedValue(string text)
        {
            // Text that fails to convert is dropped without a message here, while BepInEx logs a
            // warning that the value will be ignored.
            if (TryFromText(text, SettingType, out object v)) BoxedValue = v;
        }

        // Takes the value from file text while binding: no change is raised and nothing is saved.
        public void LoadSerializedValue(string text)
        {
            if (TryFromText(text, SettingType, out object v)) Load(v);
        }

        public abstract void Load(object value);

        public static bool TryFromText(string text, Type type, out object value)
        {
            try { value = FromText(text, type); return true; }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is InvalidCastException) { value = null; return false; }
        }

        public object ClampValue(object value)
        {
            var acceptable = Description.AcceptableValues;
            return acceptable != null && !acceptable.IsValid(value) ? acceptable.Clamp(value) : value;
        }

        /// <summary>
        /// Strings are written exactly as held here, unlike BepInEx's TomlTypeConverter, which
        /// escapes characters such as newlines and backslashes so each value stays on one line.
        /// </summary>
        public static string ToText(object value)
        {
            if (value == null) return "";
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f && !(value is Enum)) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        public static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        public void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Split('\n'))
                    sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(ToText(DefaultValue)).Append('\n');
            // A Flags enum gets no extra line here saying that several values may be combined with
            // commas, a line BepInEx writes below the list of names.
            if (Description.AcceptableValues != null)
                sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum)
                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T typedValue;

        public event EventHandler SettingChanged;

        public ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            typedValue = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => typedValue;
            set
            {
                T v = (T)ClampValue(value);
                if (Equals(typedValue, v)) return;
                typedValue = v;
                ConfigFile.OnSettingChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override void Load(object value) => typedValue = (T)ClampValue(value);

        public override object BoxedValue
        {
            get => typedValue;
            set => Value = (T)value;
        }
    }
}
