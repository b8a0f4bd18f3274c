/*
 * Filters event tags down to an allow-list and rewrites free text by applying each regex rule in
 * order, each rule working on the previous rule's output.
 */
using System.Text.RegularExpressions;

namespace Galsaria.Core;

/// <summary>Removes tokens, login answers, e-mail addresses and home-folder paths from reports.</summary>
public static class SentryScrubber
{
    /// <summary>
    /// Keys match ordinally, so "Platform" is dropped; a null tag list counts as empty, and a
    /// repeated allowed key makes ToDictionary throw.
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedTags = new HashSet<string>(
        ["platform", "app_version", "os_version", "category"],
        StringComparer.Ordinal);

    /// <summary>Keeps only the small set of values Sentry may index.</summary>
    public static Dictionary<string, string> Tags(IEnumerable<KeyValuePair<string, string>> tags) =>
        (tags ?? []).Where(tag => AllowedTags.Contains(tag.Key))
            .ToDictionary(tag => tag.Key, tag => Scrub(tag.Value)!, StringComparer.Ordinal);

    public const string Redacted = "<redacted>";
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    /// <summary>
    /// Order matters. Bearer values are replaced first, so "Bearer abc" keeps its scheme word. The
    /// query rule keeps the preceding character via $1, turning "?code=abc&amp;x=1" into
    /// "?code=&lt;redacted&gt;&amp;x=1" while skipping "auth_code". The Windows rule with a
    /// trailing separator runs before the one without, and both rewrite separators to backslashes,
    /// e.g. "C:/Users/name/x" becomes "C:\Users\&lt;redacted&gt;\x".
    /// </summary>
    private static readonly (Regex Pattern, string Replacement)[] Rules =
    [
        (new Regex(@"\bBearer\s+[A-Za-z0-9._~+/=-]+", Options), "Bearer <redacted>"),
        (new Regex(@"eyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+", Options), "<redacted>"),
        (new Regex(
            @"(^|[^A-Za-z0-9_-])(token|code|code_verifier|state|access_token|refresh_token|id_token)=[^&#\s""'<>]+",
            Options),
            "$1$2=<redacted>"),
        (new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", Options), "<redacted>"),
        (new Regex(@"/Users/(?:[^/\r\n:]+?(?=/)|[^/\s]+)", Options), "/Users/<redacted>"),
        (new Regex(@"\b([A-Z]):[\\/]Users[\\/][^\\/\r\n:]+?[\\/]", Options), @"$1:\Users\<redacted>\"),
        (new Regex(@"\b([A-Z]):[\\/]Users[\\/][^\\/\s]+", Options), @"$1:\Users\<redacted>"),
    ];

    /// <summary>
    /// The attribute tells nullable analysis that a non-null input gives a non-null result, so
    /// callers need no null check.
    /// </summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(text))]
    public static string? Scrub(string? text) =>
        text == null
            ? null
            : Rules.Aggregate(text, (scrubbed, rule) => rule.Pattern.Replace(scrubbed, rule.Replacement));
}
