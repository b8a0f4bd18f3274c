namespace Galsaria.Core;

/// <summary>
/// Decides what a key transition means for a machine, and in doing so owns the one thing that a
/// platform cannot decide for it: whether the transition belongs to the person or to this
/// application.
/// </summary>
public sealed class KeyMapper
{
    /// <summary>
    /// The virtual keys of the left and right Shift.
    /// </summary>
    private const int LeftShift = 0xA0;
    private const int RightShift = 0xA1;

    /// <summary>
    /// The virtual keys that count as modifiers: both Shift, Control, Alt and Windows keys.
    /// </summary>
    public static IReadOnlyList<int> Modifiers { get; } = [LeftShift, RightShift, 0xA2, 0xA3, 0xA4, 0xA5, 0x5B, 0x5C];

    /// <summary>
    /// Any side other than Left maps to right Shift.
    /// </summary>
    internal static int VirtualKeyOf(TriggerSide side) => side == TriggerSide.Left ? LeftShift : RightShift;

    private readonly HashSet<int> _held = [];

    /// <summary>
    /// Null when the transition says nothing: one the application injected itself, the release of
    /// a key that is not a modifier, or a repeated press of a modifier already held.
    /// </summary>
    public TriggerInput? Map(KeyEvent e)
    {
        // Checked before the bookkeeping, so injected transitions never change what is believed
        // held.
        if (e.IsOwn)
        {
            return null;
        }

        if (!Modifiers.Contains(e.VirtualKey))
        {
            // Pressing any key that is not a modifier interrupts whatever is being timed.
            return e.IsUp ? null : new TriggerInput.Interrupt();
        }

        // Updated before the side check so that Control, Alt and Windows keys count as held too,
        // which OtherModifiers relies on.
        var changed = e.IsUp ? _held.Remove(e.VirtualKey) : _held.Add(e.VirtualKey);
        if (SideOf(e.VirtualKey) is not { } side)
        {
            // Any modifier other than a Shift interrupts.
            return new TriggerInput.Interrupt();
        }

        // A press of a key that is already down is auto-repeat and carries no information.
        if (!e.IsUp && !changed)
        {
            // Only presses are dropped here; a Shift release is reported even when the key was not
            // believed held.
            return null;
        }

        // Whether any other modifier is held tells a tap apart from part of a chord.
        return new TriggerInput.Trigger(
            side, IsDown: !e.IsUp, OtherModifiers: _held.Any(key => key != e.VirtualKey));
    }

    /// <summary>
    /// Replaces the bookkeeping of held modifiers with the keys actually held, for when
    /// transitions may have been lost.
    /// </summary>
    public void Reset(IReadOnlySet<int> heldVirtualKeys)
    {
        _held.Clear();
        // Keys outside Modifiers are ignored.
        _held.UnionWith(Modifiers.Where(heldVirtualKeys.Contains));
    }

    /// <summary>
    /// Forgets every modifier believed held that is no longer down.
    /// </summary>
    /// <returns>Whether anything had to be forgotten.</returns>
    public bool ForgetReleased(Func<int, bool> isDown) =>
        _held.RemoveWhere(key => !isDown(key)) > 0;

    /// <returns>
    /// Null for a virtual key that is neither Shift.
    /// </returns>
    private static TriggerSide? SideOf(int virtualKey) => virtualKey switch
    {
        LeftShift => TriggerSide.Left,
        RightShift => TriggerSide.Right,
        _ => null
    };
}
