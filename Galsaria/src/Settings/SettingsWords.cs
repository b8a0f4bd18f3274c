// The window's words, from its own resource table, with the key as the
// fallback when the text has not arrived.
namespace Galsaria.Settings;

using System.Globalization;
using System.Resources;

/// <summary>The settings window's words.</summary>
internal static class SettingsWords
{
    /// <summary>
    /// GetString looks the key up in the current UI culture and returns null when the key is
    /// missing. Format fills numbers and dates in CurrentCulture, which can differ from the UI
    /// culture.
    /// </summary>
    private static readonly ResourceManager Resources =
        new ResourceManager("Galsaria.Strings.Settings", typeof(SettingsWords).Assembly);

    /// <summary>The word under a key, the key itself when the word is missing.</summary>
    public static string Get(string key) => Resources.GetString(key) ?? key;

    /// <summary>A sentence naming its values, in the current culture. The
    /// template is read here and the arguments are filled into it.</summary>
    public static string Format(string key, params object[] values) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), values);
}
