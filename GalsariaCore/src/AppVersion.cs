namespace Galsaria.Core;

using System.Reflection;

/// <summary>
/// The app name and build shown on the taskbar menu's version entry. Pure data so it can be checked
/// without the real executable.
/// </summary>
public sealed record AppVersion {
    public AppVersion(string name, string? informationalVersion, bool isDebug) {
        Name = string.IsNullOrWhiteSpace(name) ? "Galsaria" : name.Trim();
        Display = Build(informationalVersion, isDebug);
    }

    /// <summary>
    /// The app's name. A blank one falls back to "Galsaria" so the menu entry never renders empty.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// The build from <see cref="AssemblyInformationalVersionAttribute"/>: the release number, with the
    /// build's source revision appended only on a Debug build.
    /// A missing, blank, or empty-after-trim version reads as "?", and a blank revision reads as a
    /// release.
    /// </summary>
    public string Display { get; }

    public string MenuTitle => Name + " " + Display;

    // The stamp is "<release>[+<source revision>]"; a longer revision is cut to its first seven characters.
    static string Build(string? informationalVersion, bool isDebug) {
        var stamp = informationalVersion?.Trim() ?? "";
        var plus = stamp.IndexOf('+');
        // Only the first "+" splits, so "1.2+a+b" keeps "a+b" as the revision.
        var release = (plus >= 0 ? stamp[..plus] : stamp).Trim();
        var source = plus >= 0 ? stamp[(plus + 1)..].Trim() : "";
        var version = release.Length == 0 ? "?" : release;
        // "1.4.2+abcdef123" gives "1.4.2 (abcdef1)" on Debug and "1.4.2" otherwise; "+abc" alone
        // gives "?".
        return isDebug && source.Length > 0 ? version + " (" + (source.Length > 7 ? source[..7] : source) + ")" : version;
    }
}
