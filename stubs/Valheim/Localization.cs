// Stand-in for the game's Localization: a table of words per language. Localize replaces each
// $token with the selected language's word (English when that has none); $KEY_ tokens name the
// key bound to that button. SetLanguage switches the language.
using System.Collections.Generic;
using System.Text;

public class Localization
{
    public static Localization instance = new Localization();

    public Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();
    public string m_language = "English";

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    public void AddWord(string language, string key, string text)
    {
        if (!m_languages.TryGetValue(language, out var table)) m_languages[language] = table = new Dictionary<string, string>();
        table[key] = text;
    }

    public bool TryTranslate(string key, out string text)
    {
        text = null;
        if (key.StartsWith("KEY_")) { text = ZInput.GetBoundKeyString(key.Substring(4)); return text != null; }
        return (m_languages.TryGetValue(m_language, out var table) && table.TryGetValue(key, out text))
            || (m_languages.TryGetValue("English", out table) && table.TryGetValue(key, out text));
    }

    // A $token is "$" followed by letters, digits and underscores; unknown tokens stay as written.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var sb = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$') { sb.Append(text[i++]); continue; }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string key = text.Substring(i + 1, end - i - 1);
            sb.Append(key.Length > 0 && TryTranslate(key, out var word) ? word : text.Substring(i, end - i));
            i = end;
        }
        return sb.ToString();
    }
}
