namespace Galsaria.Core;

/// <summary>Raw key input that the trigger gesture detector recognizes gestures from.</summary>
public abstract record TriggerInput
{
    /// <summary>An edge on the side's own key, reported by the keyboard hook.</summary>
    public sealed record Trigger(TriggerSide Side, bool IsDown, bool OtherModifiers) : TriggerInput;

    /// <summary>Anything the hooks report between a key's edges.</summary>
    public sealed record Interrupt : TriggerInput;

    // Closed: only the nested kinds derive from it.
    private TriggerInput() { }
}

/// <summary>Recognizes a trigger key's hold and multi-tap from its edges and the clock.</summary>
/// <remarks>
/// Pure value-in, value-out: <see cref="TickTime"/>, <see cref="FirstTapPending"/>,
/// <see cref="Handle"/> and <see cref="Tick"/> return what changed and never touch the
/// OS. Time is always an argument — the detector reads no clock.
/// </remarks>
public sealed class TriggerGestureDetector
{
    private readonly double _maxHold;
    private readonly double _maxGap;
    private readonly double _minLongPress;
    private readonly double _maxLongPress;

    /// <summary>
    /// All spans are in seconds, the unit of every atSeconds. With the defaults, a release after up
    /// to 0.3 s is a tap, 0.3 to 0.5 s is nothing, 0.5 s to under 2 s is a long press, and 2 s or
    /// more is abandoned.
    /// </summary>
    public TriggerGestureDetector(double maxHold = 0.3, double maxGap = 0.35,
        double minLongPress = 0.5, double maxLongPress = 2)
    {
        _maxHold = maxHold;
        _maxGap = maxGap;
        _minLongPress = minLongPress;
        _maxLongPress = maxLongPress;
    }

    /// <summary>When the current press crosses the long-press horizon, disarmed or armed.</summary>
    public double? TickTime =>
        _press is (_, var at) && !_isExpired ? at + (_isArmed ? _maxLongPress : _minLongPress) : null;

    /// <summary>Whether a first tap has landed recently enough to name a second one.</summary>
    public bool FirstTapPending(double atSeconds) =>
        _press is null && _firstTap is (_, var tappedAt) && atSeconds - tappedAt <= _maxGap;

    /// <summary>Advances the detector by one input edge. See the class note.</summary>
    public Gesture? Handle(TriggerInput input, double atSeconds)
    {
        // A chord with another modifier, or any interruption, is not a gesture and forgets everything pending.
        if (input is not TriggerInput.Trigger { OtherModifiers: false } edge)
            return Reset();

        return edge.IsDown ? Pressed(edge.Side, atSeconds) : Released(edge.Side, atSeconds);
    }

    /// <summary>Advances the clock; recognizes an armed hold, or abandons a spent one.</summary>
    public Gesture? Tick(double atSeconds)
    {
        if (_press is not (var side, var pressedAt) || _isExpired)
            return null;
        var held = atSeconds - pressedAt;
        // Past the horizon the press is spent. It yields Disarmed only if it had armed, and
        // TickTime stays null until the next press.
        if (held >= _maxLongPress)
        {
            var wasArmed = _isArmed;
            _isArmed = false;
            _isExpired = true;
            return wasArmed ? new Gesture.Disarmed() : null;
        }
        // Armed is emitted at most once per press; an armed press only waits for the horizon.
        if (_isArmed || held < _minLongPress)
            return null;

        _isArmed = true;
        return new Gesture.Armed(side);
    }

    private Gesture? Pressed(TriggerSide side, double at)
    {
        // The detector is no stronger than its edges; a lost release plays the next press
        // out, not this one.
        if (_press is not null)
            return Reset();
        // A pending tap survives only on the same side, and only if this press starts within
        // maxGap of its release. Released at 5.00, a press at 5.30 keeps it and a press at 5.40
        // drops it.
        if (_firstTap is (Side: var pending, TappedAt: var tappedAt) &&
            (pending != side || at - tappedAt > _maxGap))
            _firstTap = null;
        _press = (side, at);
        return null;
    }

    private Gesture? Released(TriggerSide side, double at)
    {
        if (_press is not (Side: var pressSide, PressedAt: var pressedAt) || pressSide != side)
            return Reset();

        var held = at - pressedAt;
        if (held >= _maxLongPress)
            // Past the horizon the press was abandoned; the release carries no gesture.
            return Reset();
        // A press held past the long-press threshold is a long press, whether or not a tick armed it.
        if (held >= _minLongPress)
        {
            // Any Disarmed from Reset is dropped here; the LongPress itself ends the arm.
            Reset();
            return new Gesture.LongPress(side);
        }
        if (held > _maxHold || _isArmed || _isExpired)
            return Reset();

        _press = null;
        // The gap was already checked when this press landed, so a pending tap here always pairs.
        if (_firstTap is (Side: var pending, TappedAt: _) && pending == side)
        {
            _firstTap = null;
            return new Gesture.DoubleTap(side);
        }
        _firstTap = (side, at);
        return null;
    }

    private Gesture? Reset()
    {
        // Each Armed ends in at most one Disarmed or LongPress. Expiry in Tick clears the flag, so
        // Reset cannot report it again.
        var wasArmed = _isArmed;

        _press = null;
        _firstTap = null;
        _isArmed = false;
        _isExpired = false;

        return wasArmed ? new Gesture.Disarmed() : null;
    }

    private (TriggerSide Side, double PressedAt)? _press;
    private (TriggerSide Side, double TappedAt)? _firstTap;
    private bool _isArmed;
    private bool _isExpired;
}
