namespace Galsaria.Shell;

using System.Windows.Media;

// The tray mark as a shape: a ring on a 16 by 16 square.
internal static class TrayGlyph
{
    /// <summary>Frozen, so any thread may draw it.</summary>
    public static readonly Geometry Shape = Frozen(Geometry.Parse(
        "M8,1 A7,7 0 1 1 8,15 A7,7 0 1 1 8,1 Z M8,4.5 A3.5,3.5 0 1 0 8,11.5 A3.5,3.5 0 1 0 8,4.5 Z"));

    private static Geometry Frozen(Geometry shape)
    {
        shape.Freeze();
        return shape;
    }
}
