namespace Galsaria.Core;

/// <summary>
/// A rectangle on screen in physical pixels, by its edges, as Win32 reports them: Right and
/// Bottom lie just outside.
/// </summary>
public readonly record struct PixelBox(int Left, int Top, int Right, int Bottom)
{
    public int Width => Right - Left;

    public int Height => Bottom - Top;

    /// <summary>True when <paramref name="other"/> lies wholly inside this box.</summary>
    public bool Holds(PixelBox other) =>
        Left <= other.Left && Top <= other.Top && Right >= other.Right && Bottom >= other.Bottom;
}
