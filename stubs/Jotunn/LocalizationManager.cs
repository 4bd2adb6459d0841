// Stand-in for Jotunn's localization (Jotunn.Managers.LocalizationManager,
// Jotunn.Entities.CustomLocalization): a mod's translations per language, fed into the game's
// Localization.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        // language -> token (without "$") -> text
        public Dictionary<string, Dictionary<string, string>> Translations { get; } = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> translations)
        {
            if (!Translations.TryGetValue(language, out Dictionary<string, string> table))
                Translations[language] = table = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kv in translations)
            {
                table[kv.Key] = kv.Value;
                global::Localization.instance.AddWord(language, kv.Key, kv.Value);
            }
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public CustomLocalization ModLocalization { get; } = new CustomLocalization();

        public CustomLocalization GetLocalization() => ModLocalization;

        // Copies every translation again, into a game Localization made after they were added.
        public void Apply()
        {
            foreach (KeyValuePair<string, Dictionary<string, string>> language in ModLocalization.Translations)
                foreach (KeyValuePair<string, string> kv in language.Value)
                    global::Localization.instance.AddWord(language.Key, kv.Key, kv.Value);
        }
    }
}
