namespace Galsaria.Core;

/// <summary>
/// Where a dropdown menu goes once its target is a moving selection rather than a button
/// that sits still: below the selection when it fits, otherwise above, and always inside
/// the visible area it opens on.
/// </summary>
public static class MenuPlacement
{
    public static double Gap => 4;

    public static (double Left, double Top) TopLeft(double menuWidth, double menuHeight, Rect selection, Rect visible)
    {
        var spaceBelow = visible.Bottom - (selection.Bottom + Gap);
        var spaceAbove = selection.Y - Gap - visible.Y;
        var below = selection.Bottom + Gap;
        var above = selection.Y - Gap - menuHeight;

        // Below wins when it fits, then above. Otherwise the side with more room is chosen, and
        // the clamp below fixes any overflow.
        var top = menuHeight <= spaceBelow ? below
            : menuHeight <= spaceAbove ? above
            : spaceAbove > spaceBelow ? above
            : below;

        // The menu is shifted left to fit, but never left of the visible area.
        var left = Math.Max(Math.Min(selection.X, visible.Right - menuWidth), visible.X);
        // Max is applied last, so a menu taller than the area is pinned to its top. With the area
        // at 0–600 and a height of 700, Min gives -100 and Max gives 0.
        return (left, Math.Max(Math.Min(top, visible.Bottom - menuHeight), visible.Y));
    }
}
