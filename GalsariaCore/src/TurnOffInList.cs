namespace Galsaria.Core;

/// <summary>
/// Turning the assistant off and back on for one application, as an edit of the list of
/// applications it stays off in rather than an overwrite: every other entry in the list is kept.
/// </summary>
public static class TurnOffInList
{
    /// <summary>
    /// `list` with `executableName` on it, unless it already was -- whatever else is there.
    ///
    /// The assistant's own executable is never added. Turning it off there would not turn the
    /// assistant off, it would disable both.
    /// </summary>
    public static IReadOnlyList<string> Added(IReadOnlyList<string> list, string executableName, string ownExecutableName)
    {
        // Matching ignores case, so "App.exe" and "app.exe" count as one entry. Even when nothing
        // is added, a new copy is returned rather than the caller's own list.
        if (list.Contains(executableName, StringComparer.OrdinalIgnoreCase) ||
            string.Equals(executableName, ownExecutableName, StringComparison.OrdinalIgnoreCase)) return [.. list];

        // The new name goes at the end, and every existing entry keeps its place.
        return [.. list, executableName];
    }

    /// <summary>
    /// `list` without `executableName` -- an exact match, case-insensitively. Every other entry
    /// stays.
    /// </summary>
    public static IReadOnlyList<string> Removed(IReadOnlyList<string> list, string executableName)
        => [.. list.Where(name =>
            !string.Equals(name, executableName, StringComparison.OrdinalIgnoreCase))];
}
