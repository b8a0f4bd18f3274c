namespace Galsaria.Core;

/// <summary>Which version of the welcome's practice sentence is shown.</summary>
public abstract record DemoVersion
{
    /// <summary>
    /// Private so only the nested records can derive.
    /// </summary>
    private DemoVersion() { }

    public sealed record Corrected : DemoVersion;

    public sealed record Style(RewriteStyle Name) : DemoVersion;
}

/// <summary>
/// The welcome's practice sentence, read from <c>demo-text.json</c>: a draft with mistakes, its
/// correction and one version per style, in the interface's two languages, English and French.
/// </summary>
public static class DemoText
{
    private static readonly IReadOnlyDictionary<string, Versions> File =
        SharedValues.Load<Dictionary<string, Versions>>("demo-text.json");

    /// <summary>The language the draft is written in: the primary one where it has a text, else English.</summary>
    public static Language DraftLanguage(Language primary) =>
        File.ContainsKey(primary.Base) ? primary : new Language("en-US");

    public static string? Draft(Language language) => Of(language)?.Draft;

    /// <summary>The sentence as <paramref name="version"/> has it in <paramref name="language"/>; null where there is none.</summary>
    public static string? Text(DemoVersion version, Language language) => (Of(language), version) switch
    {
        (null, _) => null,
        ({ } texts, DemoVersion.Corrected) => texts.Corrected,
        ({ } texts, DemoVersion.Style style) => texts.Styles.GetValueOrDefault(style.Name.ToString()),
        _ => null,
    };

    private static Versions? Of(Language language) => File.GetValueOrDefault(language.Base);

    private sealed record Versions(string Draft, string Corrected, IReadOnlyDictionary<string, string> Styles);
}
