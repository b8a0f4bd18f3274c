namespace Galsaria.Settings;

using System.Windows;
using System.Windows.Media;
using Galsaria.Chip;

/// <summary>The keyboard picture's colours. A record, so two looks of the same colours are equal.</summary>
/// <param name="Key">A key's face.</param>
/// <param name="Edge">A key's outline.</param>
/// <param name="Mark">The marked Shift key.</param>
/// <param name="Pressed">A key held down.</param>
internal sealed record KeyboardLook(Color Key, Color Edge, Color Mark, Color Pressed)
{
    /// <summary>The look the system settings ask for now: high contrast, or the light or dark app theme with the system accent.</summary>
    public static KeyboardLook Settings() =>
        SystemParameters.HighContrast
            ? new(SystemColors.WindowColor, SystemColors.WindowTextColor, SystemColors.HighlightColor, SystemColors.HotTrackColor)
            : Look.IsDark
                ? new(Color.FromRgb(0x2D, 0x2D, 0x2D), Color.FromRgb(0x5A, 0x5A, 0x5A), SystemColors.AccentColorLight2, Color.FromRgb(0x9A, 0x9A, 0x9A))
                : new(Color.FromRgb(0xF3, 0xF3, 0xF3), Color.FromRgb(0xB0, 0xB0, 0xB0), SystemColors.AccentColorDark1, Color.FromRgb(0x9A, 0x9A, 0x9A));
}
