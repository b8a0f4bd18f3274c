namespace Galsaria.Welcome;

using System.Windows;
using System.Windows.Media;
using Galsaria.Chip;
using Galsaria.Core;
using Galsaria.Settings;

/// <summary>
/// The welcome's look: the cloth behind its header, the lining with its accent and the ink that
/// reads on it, the keyboard picture, and whether it is dark, high contrast or animated.
/// </summary>
internal sealed record WelcomeLook(bool Animates, bool IsHighContrast, bool IsDark, Color Cloth,
    Color Accent, Color AccentInk, Lining Lining, KeyboardLook Keyboard)
{
    /// <summary>The cloth in the dark theme.</summary>
    public static Color DarkCloth { get; } = Color.FromRgb(0x26, 0x24, 0x20);

    /// <summary>The cloth in the light theme.</summary>
    public static Color LightCloth { get; } = Color.FromRgb(0xF4, 0xEF, 0xE6);

    /// <summary>An opaque colour from 0xRRGGBB.</summary>
    public static Color Of(Rgb rgb) => Color.FromRgb((byte)(rgb.Hex >> 16), (byte)(rgb.Hex >> 8), (byte)rgb.Hex);

    /// <summary>The colour at an opacity from 0 to 1.</summary>
    public static Color WithAlpha(Color color, double alpha) =>
        Color.FromArgb((byte)Math.Round(alpha * 255), color.R, color.G, color.B);

    /// <summary>A frozen brush of the colour.</summary>
    public static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>The look in force now. The keyboard marks its side in the lining's accent, except in high contrast.</summary>
    public static WelcomeLook Current(Lining lining)
    {
        bool dark = Look.IsDark, contrast = SystemParameters.HighContrast;
        var accent = dark ? lining.AccentDark : lining.AccentLight;
        var keyboard = KeyboardLook.Settings();
        return new(Look.Animates, contrast, dark, dark ? DarkCloth : LightCloth, Of(accent), Of(Lining.Ink(accent)),
            lining, contrast ? keyboard : keyboard with { Mark = Of(accent) });
    }
}
