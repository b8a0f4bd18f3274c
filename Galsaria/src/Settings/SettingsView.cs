namespace Galsaria.Settings;

using System;
using System.Collections.Generic;
using System.Linq;

using Galsaria.Core;

/// <summary>What the settings window shows, taken from
/// <see cref="Preferences"/>.</summary>
/// <param name="Lining">The lining in force.</param>
/// <param name="TurnOffIn">The applications in which the custom shortcuts are
/// turned off.</param>
/// <param name="ActionsOff">The custom shortcuts that are switched off.</param>
/// <param name="TranslateMenu">The translate menu's choices, in order.</param>
/// <param name="RewriteMenu">The rewrite menu's choices, in order.</param>
/// <param name="Primary">The translation pair's left slot.</param>
/// <param name="Secondary">The translation pair's right slot.</param>
/// <param name="Paused">Whether the gestures are off for the whole session.</param>
internal sealed record SettingsView(
    Lining Lining,
    IReadOnlyList<string> TurnOffIn,
    IReadOnlySet<GestureAction> ActionsOff,
    MenuArrangement<Language> TranslateMenu,
    MenuArrangement<RewriteStyle> RewriteMenu,
    Language Primary,
    Language Secondary,
    bool Paused)
{
    /// <summary>The view of the settings in force.</summary>
    public static SettingsView Of(Preferences preferences)
    {
        (Language primary, Language secondary) = preferences.TranslatePair;
        // The translation pair is split into its two slots so that ShowsTheSame can compare each
        // side on its own. ShowsTheSame compares the lining by Id and each menu by its Shown list
        // only.
        return new SettingsView(
            preferences.Lining,
            preferences.TurnOffIn,
            preferences.ActionsOff,
            preferences.TranslateMenu,
            preferences.RewriteMenu,
            primary,
            secondary,
            preferences.Paused);
    }

    /// <summary>Whether two views look the same. The collections are matched as
    /// collections rather than as references: two views that hold the same
    /// settings in two lists are the same view.</summary>
    public bool ShowsTheSame(SettingsView other) =>
        this.Lining.Id == other.Lining.Id
        && this.TurnOffIn.SequenceEqual(other.TurnOffIn, StringComparer.Ordinal)
        && this.ActionsOff.SetEquals(other.ActionsOff)
        && this.TranslateMenu.Shown.SequenceEqual(other.TranslateMenu.Shown)
        && this.RewriteMenu.Shown.SequenceEqual(other.RewriteMenu.Shown)
        && this.Primary == other.Primary
        && this.Secondary == other.Secondary;
}
