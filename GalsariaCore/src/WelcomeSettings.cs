using System.Collections.Generic;

namespace Galsaria.Core;

/// <summary>
/// What the welcome window asks for and hands back — settings, usually, but not always: one more thing it
/// says today (<see cref="HasAccount"/>), and its vocabulary is the app's (<c>Language</c>/<c>RewriteStyle</c>).
/// </summary>
/// <param name="Languages">Every language listed in Settings, as Settings shows it — pickable even if not yet enabled.</param>
/// <param name="HasAccount">Whether this machine has an account.</param>
public sealed record WelcomeSettings(
    Language Primary,
    Language Secondary,
    IReadOnlyList<RewriteStyle> Styles,
    IReadOnlyList<Language> Languages,
    bool HasAccount);
