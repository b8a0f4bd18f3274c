// The welcome's words, from its own resource table, with the key as the
// fallback when the text has not arrived.
namespace Galsaria.Welcome;

using System.Globalization;
using System.Resources;

/// <summary>The welcome window's words.</summary>
internal static class WelcomeWords
{
    private static readonly ResourceManager Resources =
        new ResourceManager("Galsaria.Strings.Welcome", typeof(WelcomeWords).Assembly);

    /// <summary>The word under a key, the key itself when the word is missing.</summary>
    public static string Get(string key) => Resources.GetString(key) ?? key;

    /// <summary>A sentence naming its values, in the current culture.</summary>
    public static string Format(string key, params object[] values) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), values);
}
