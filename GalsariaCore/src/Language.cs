/*
 * Maps user language identifiers onto a fixed list of supported languages and gives their names in
 * the interface language. Preferred runs each identifier through Supported, which splits it with
 * Tag.Parse and then applies rules for English, Portuguese, Chinese and Norwegian before looking
 * up a code in All. LanguageNames turns a Language into a display name in French or English and
 * sorts lists by that name. Languages compare by Code, so instances from All, Pinned and the
 * static fields match when their codes match.
 */
using System.Collections;
using System.Collections.Frozen;
using System.Globalization;
using System.Text.Json.Serialization;

namespace Galsaria.Core;

public sealed record Language([method: JsonConstructor] string Code)
{
    /// <summary>
    /// Only the language subtag, lower-cased; for example "pt-BR" gives "pt".
    /// </summary>
    public string Base => Tag.Parse(Code).Language;

    /// <summary>The best supported language among the ones the user prefers; English as a last resort.</summary>
    public static Language Preferred(IReadOnlyList<string> preferredLanguages) =>
        preferredLanguages.Select(Supported).FirstOrDefault(language => language is not null)
        ?? AmericanEnglish;

    /// <summary>Matches an identifier onto a supported language, dropping anything the app cannot say.</summary>
    public static Language? Supported(string identifier)
    {
        var tag = Tag.Parse(identifier);
        // Other languages match only on their base code, so "fr-CA" finds "fr" and "zh-Latn" finds
        // nothing.
        return tag.Language switch
        {
            "en" => tag.Region == "GB" ? BritishEnglish : AmericanEnglish,
            "pt" => Find(tag.Region is null or "BR" ? "pt-BR" : "pt-PT"),
            "zh" => Find("zh-" + (tag.Script ?? ChineseScript(tag.Region))),
            "no" => Find("nb"),
            var code => Find(code)
        };
    }

    /// <summary>
    /// An English primary pairs with French; any other primary pairs with en-US.
    /// </summary>
    public static Language DefaultSecondary(Language primary) =>
        primary.Base == "en" ? French : AmericanEnglish;

    /// <summary>Traditional characters are read in Taiwan, Hong Kong and Macau; Simplified ones elsewhere.</summary>
    static string ChineseScript(string? region) =>
        region is "TW" or "HK" or "MO" ? "Hant" : "Hans";

    /// <summary>
    /// Returns null for codes outside All.
    /// </summary>
    static Language? Find(string code) =>
        All.FirstOrDefault(language => language.Code == code);

    /// <summary>
    /// These are declared before All, and static initializers run in textual order.
    /// </summary>
    static readonly Language BritishEnglish = new("en-GB");
    static readonly Language AmericanEnglish = new("en-US");
    static readonly Language French = new("fr");

    public static IReadOnlyList<Language> All { get; } = Of(
        "ar", "cs", "da", "de", "el", "en-GB", "en-US", "es", "fi", "fr", "he", "hi", "hu",
        "id", "it", "ja", "ko", "nb", "nl", "pl", "pt-BR", "pt-PT", "ro", "ru", "sv", "th",
        "tr", "uk", "vi", "zh-Hans", "zh-Hant");

    public static IReadOnlyList<Language> Pinned { get; } =
        Of("en-US", "en-GB", "fr", "es", "de", "it", "pt-BR", "pt-PT", "nl");

    static Language[] Of(params string[] codes) => [.. codes.Select(code => new Language(code))];

    readonly record struct Tag(string Language, string? Script, string? Region)
    {
        public static Tag Parse(string identifier)
        {
            // Accepts either separator, so "zh_hant_tw" parses to zh, Hant, TW.
            var parts = identifier.Split('-', '_');
            string? script = null, region = null;
            foreach (var subtag in parts.Skip(1))
                switch (subtag.Length)
                {
                    // A script counts only before any region and is title-cased, for example
                    // "HANT" becomes "Hant".
                    case 4 when script is null && region is null && subtag.All(char.IsAsciiLetter):
                        script = char.ToUpperInvariant(subtag[0]) + subtag[1..].ToLowerInvariant();

                        break;
                    case 2 when region is null:
                    // A region is two characters or three digits; only the first one is kept.
                    case 3 when region is null && subtag.All(char.IsAsciiDigit):
                        region = subtag.ToUpperInvariant();

                        break;
                    // A one-character subtag starts an extension or private-use section, so
                    // nothing after it is read.
                    case 1:
                        return new(parts[0].ToLowerInvariant(), script, region);
                }
            return new(parts[0].ToLowerInvariant(), script, region);
        }
    }
}

/// <summary>Language names as the interface shows them.</summary>
public static class LanguageNames
{
    /// <summary>The interface culture: French where the user reads French, English otherwise.</summary>
    public static CultureInfo Interface(CultureInfo ui) =>
        CultureInfo.GetCultureInfo(ui.TwoLetterISOLanguageName is "fr" ? "fr" : "en");

    /// <summary>How the interface culture names a language.</summary>
    public static string Name(Language language, CultureInfo ui)
    {
        var interfaceCulture = Interface(ui);
        string name;
        try
        {
            var previous = CultureInfo.CurrentUICulture;
            try
            {
                // DisplayName is localized into the current UI culture, so the interface culture
                // is set here and restored in finally even if the lookup throws.
                CultureInfo.CurrentUICulture = interfaceCulture;

                name = CultureInfo.GetCultureInfo(language.Code).DisplayName;
            }
            finally { CultureInfo.CurrentUICulture = previous; }
        }
        catch (CultureNotFoundException) { name = language.Code; }
        // Upper-cases the first letter by interface-culture rules, so "français" becomes
        // "Français"; an empty name falls back to the code.
        return name is [var first, ..] ? char.ToUpper(first, interfaceCulture) + name[1..] : language.Code;
    }

    public static IReadOnlyList<Language> ByName(IEnumerable<Language> languages, CultureInfo ui)
    {
        var ordered = new List<Language>();
        // Sorting is culture-aware and case-sensitive in the interface culture.
        ordered.AddRange(languages.OrderBy(language => Name(language, ui),
                                           StringComparer.Create(Interface(ui), ignoreCase: false)));
        return new CaseInsensitiveList<Language>(ordered);
    }
}
