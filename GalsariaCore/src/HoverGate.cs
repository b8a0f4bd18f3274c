namespace Galsaria.Core;

/// <summary>
/// Decides, one move at a time, whether the pointer still counts as hovering the menu.
/// A pointer that merely rests where it was when the menu opened is ignored; only real
/// movement since then counts, so keys that follow are not swallowed by a stale hover.
/// </summary>
public sealed class HoverGate
{
    (int X, int Y) _restingAt;
    bool _hasMoved;

    public HoverGate((int X, int Y) openedAt) => _restingAt = openedAt;

    /// <summary>Records one observed pointer position; returns whether it moved since the menu opened.</summary>
    public bool Takes((int X, int Y) pointer)
    {
        // Once set, the flag stays set until KeyActed. Moving back to the opening point does not
        // clear it.
        _hasMoved |= pointer.X != _restingAt.X || pointer.Y != _restingAt.Y;
        return _hasMoved;
    }

    /// <summary>
    /// After a key has acted, the pointer's position no longer counts until it moves again.
    /// Call with wherever the pointer now comes to rest.
    /// </summary>
    public void KeyActed((int X, int Y) pointer)
    {
        // A pointer resting where the key left it is not treated as movement.
        _restingAt = pointer;
        _hasMoved = false;
    }
}
