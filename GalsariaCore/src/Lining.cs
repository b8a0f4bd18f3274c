using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Galsaria.Core;

/// <summary>An accent colour, to put the face against whatever is behind it.</summary>
public readonly record struct Rgb(uint Hex)
{
    /// <summary>WCAG luminance contrast ratio, 1 (identical) to 21 (black on white).</summary>
    /// <remarks>Luminance only. A green-on-red invisible to colour-blind people scores high, as hue is thrown away.</remarks>
    public double Contrast(Rgb other)
    {
        var a = Luminance;
        var b = other.Luminance;
        // The 0.05 offset keeps a black side (luminance 0) from dividing by zero. White against
        // black gives 1.05 / 0.05 = 21.
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }

    /// <summary>
    /// Shift binds tighter than &amp;, so each term takes one byte: 0x336699 gives channels 0x33,
    /// 0x66 and 0x99. Bits above the low 24 are ignored.
    /// </summary>
    private double Luminance =>
        0.2126 * Linear(Hex >> 16 & 0xFF) +
        0.7152 * Linear(Hex >> 8 & 0xFF) +
        0.0722 * Linear(Hex & 0xFF);

    /// <summary>WCAG's definition. Gamma-decoded, weighted as the eye sees it.</summary>
    private static double Linear(uint channel)
    {
        var c = channel / 255.0;
        return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }
}

/// <summary>
/// A lining: an icon of three colours, a light and a dark accent, and
/// whether it is striped.
///
/// Read from <c>linings.json</c>.
/// </summary>
public sealed record Lining(string Id, LiningIcon Icon, Rgb AccentLight, Rgb AccentDark, bool IsStriped)
{
    /// <summary>
    /// Static initializers run in textual order, so File must stay above All, Standard, Stripe and
    /// the inks. If it moved below them, they would read a null File.
    /// </summary>
    private static readonly LiningsFile File = SharedValues.Load<LiningsFile>("linings.json");

    public static IReadOnlyList<Lining> All { get; } = new Fix<Lining>(
        [..File.Linings.Select(lining => lining.ToLining())]
    );

    /// <summary>The lining the file names as standard.</summary>
    public static Lining Standard { get; } = All.Single(lining => lining.Id == File.Standard);

    /// <summary>The stripe colour, for linings where <see cref="IsStriped"/> is set.</summary>
    public static Rgb Stripe { get; } = Color(File.Stripe);

    public static Rgb DarkInk { get; } = Color(File.DarkInk);

    public static Rgb LightInk { get; } = Color(File.LightInk);

    /// <summary>Whichever of the two inks contrasts more with the accent; the light ink on a tie.</summary>
    public static Rgb Ink(Rgb accent) =>
        accent.Contrast(LightInk) >= accent.Contrast(DarkInk) ? LightInk : DarkInk;

    /// <summary>The lining a caller stored. Unknown ids answer the standard lining rather than throw.</summary>
    public static Lining Stored(string id) =>
        All.FirstOrDefault(lining => lining.Id == id) ?? Standard;

    /// <summary>
    /// This takes bare hex digits only, so a "#" or "0x" prefix throws. It runs during static
    /// setup, so a bad value fails the first use of Lining.
    /// </summary>
    private static Rgb Color(string hex) => new(uint.Parse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));

    private sealed record LiningsFile(string Standard, string Stripe, string DarkInk, string LightInk, IReadOnlyList<LiningEntry> Linings);

    private sealed record LiningEntry(string Id, IconEntry Icon, string AccentLight, string AccentDark, bool Striped)
    {
        public Lining ToLining() => new(Id,
            new LiningIcon(Color(Icon.C), Color(Icon.Deep), Color(Icon.Hi)),
            Color(AccentLight),
            Color(AccentDark),
            Striped);
    }

    private sealed record IconEntry(string C, string Deep, string Hi);
}
