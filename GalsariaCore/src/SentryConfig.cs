/*
 * Accepts a Sentry DSN only when the trimmed text is an https URL with an alphanumeric key, a host
 * equal to or under de.sentry.io, and a numeric project path; anything else, null included, yields
 * null.
 */
using System.Text.RegularExpressions;

namespace Galsaria.Core;

/// <summary>Checks Sentry settings.</summary>
public static partial class SentryConfig
{
    /// <summary>An EU Sentry ingest host.</summary>
    public const string EuHost = "de.sentry.io";

    public static Uri? ValidateEuDsn(string? raw)
    {
        var text = raw?.Trim() ?? "";
        return Shape().IsMatch(text) && Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }

    [GeneratedRegex(
        @"^https://[A-Za-z0-9]+@([A-Za-z0-9-]+\.)*de\.sentry\.io/[0-9]+$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Shape();
}
