namespace Galsaria.Core;

/// <summary>
/// Foreground and Own are native window handles as nint, and Anchor may be null.
/// </summary>
public interface IForegroundProbe
{
    (nint Foreground, nint Own, string Title, bool Eligible, Rect? Anchor) Current();
}
