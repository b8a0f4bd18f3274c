using System.Collections.Generic;

namespace Galsaria.Core;

/// <summary>
/// The small state machine behind the welcome window's demo: watches the same key events the input layer
/// sees and says what to show next.
/// </summary>
/// <remarks>
/// <para>
/// It judges by <b>key events</b>, not by usage reports, so it can coach when the input layer has nowhere
/// to send the trigger.
/// </para>
/// <para>Times are seconds on the input layer's clock.</para>
/// </remarks>
public sealed class DemoCoach
{
    // All in seconds.
    private const double MaxHold = 0.30;      // presses at or below this count as taps
    private const double MaxGap = 0.35;       // longest gap between the two taps of a pair
    private const double MinLongPress = 0.50; // below this is not yet a long press
    private const double MaxLongPress = 2.0;  // at or above this the press was held too long
    private const double TapTwiceMargin = 0.05; // allowance added to the tap gap before a lone tap is reported
    private readonly KeyMapper _mapper;
    /// <summary>
    /// Virtual-key codes of the Shift keys the user is holding; used only to tell a two-Shift chord
    /// from other modifiers.
    /// </summary>
    private readonly HashSet<int> _heldShifts = new();

    // A short press, down then up: whether it should become the tap that starts a pair.
    private (TriggerSide Side, double At)? _lastTap;

    // A press still held down.
    private (TriggerSide Side, double At, bool Armed)? _press;

    public DemoCoach(TriggerSide expected, DemoKind kind)
    {
        _mapper = new KeyMapper();
        Side = expected;
        Kind = kind;
    }

    public TriggerSide Side { get; }
    public DemoKind Kind { get; }

    /// <summary>
    /// When a pending short press counts as a lone tap, in this coach's own clock — so the driver can wake
    /// it then instead of waiting for the next input event, which on a quiet screen might be never. Null
    /// when nothing is pending or a press is still held.
    /// </summary>
    public double? CheckTime =>
        _press is not null ? null // still held: judged the moment it is let go
        : _lastTap is { } tap ? tap.At + MaxGap + TapTwiceMargin // the tap gap and its allowance
        : null;

    public DemoHint? Handle(KeyEvent e, double atSeconds)
    {
        // Track which Shift keys the user is holding down. Our own posted inputs are not the user's keys
        // and must not count — the driver says e.IsOwn.
        if (!e.IsOwn && (e.VirtualKey == KeyMapper.VirtualKeyOf(TriggerSide.Left) || e.VirtualKey == KeyMapper.VirtualKeyOf(TriggerSide.Right)))
        {
            if (e.IsUp) _heldShifts.Remove(e.VirtualKey);
            else _heldShifts.Add(e.VirtualKey);
        }

        switch (_mapper.Map(e))
        {
            case TriggerInput.Trigger t when t.OtherModifiers:
                // Shift together with another modifier is not the trigger. If the other Shift is held as
                // well, the user is pressing both keys at once.
                var chord = t.Side == TriggerSide.Left ? TriggerSide.Right : TriggerSide.Left;
                // Reset runs either way; a held opposite Shift outranks Interrupted.
                bool stale = Reset();
                return _heldShifts.Contains(KeyMapper.VirtualKeyOf(chord))
                    ? new DemoHint.OneAtATime()
                    : stale ? new DemoHint.Interrupted() : null;
            case TriggerInput.Interrupt:
                return Reset() ? new DemoHint.Interrupted() : null;
            case TriggerInput.Trigger t when t.IsDown:
                return Down(t.Side, atSeconds);
            case TriggerInput.Trigger t:
                return Up(t.Side, atSeconds);
            default:
                return null;
        }
    }

    /// <summary>
    /// Called on a timer and on every input event: a short press with nothing after it is not a tap until
    /// the window has passed, so the coach asks then (a "lone tap").
    /// </summary>
    public DemoHint? Tick(double atSeconds)
    {
        // Fires only at or past the due time. For example, a tap released at 2.00 is reported
        // alone at 2.40 (2.00 + 0.35 + 0.05).
        if (_lastTap is not { } tap || CheckTime is not { } due || atSeconds < due) return null;
        _lastTap = null;
        return LoneTapHint(tap.Side);
    }

    public DemoHint? Interrupt() => Reset() ? new DemoHint.Interrupted() : null;

    /// <summary>Drops the press and the pending tap; true when either was there.</summary>
    private bool Reset()
    {
        var pending = _press is not null || _lastTap is not null;
        _press = null;
        _lastTap = null;
        return pending;
    }

    // ── Events ──────────────────────────────────────────────────────────────────────────────

    private DemoHint? Down(TriggerSide side, double at)
    {
        // The gap counts from the first tap's release and is inclusive, so a Down exactly 0.35 s
        // later still arms. _lastTap stays set, but CheckTime is null while held.
        if (_lastTap is { } tap && tap.Side == side && at - tap.At <= MaxGap)
        {
            _press = (side, at, Armed: true);
            return null;
        }
        _press = (side, at, Armed: false);

        // Not armed, so a pending tap was on the other side or too long ago (released at 1.00,
        // this Down at 1.40). It is reported alone now.
        if (_lastTap is not { } stale) return null;
        _lastTap = null;
        return LoneTapHint(stale.Side); // the press before this one was a tap with nothing after it
    }

    private DemoHint? Up(TriggerSide side, double at)
    {
        // A release that does not match the held press, whether another side or nothing held,
        // drops state without a hint.
        if (_press is not ({ } pressed) || pressed.Side != side)
        {
            Reset();
            return null;
        }
        _press = null;
        var held = at - pressed.At;

        // Longest threshold first. 2.0 s and up is too long; 0.5 up to 2.0 is a long press with no
        // hint; over 0.30 and under 0.5 is neither.
        if (held >= MaxLongPress)
        {
            _lastTap = null;
            return new DemoHint.HeldTooLong();
        }
        if (held >= MinLongPress)
        {
            _lastTap = null;
            return null;
        }
        if (held > MaxHold)
        {
            _lastTap = null;
            return Kind == DemoKind.DoubleTap ? new DemoHint.TooSlow() : new DemoHint.HoldLonger();
        }

        // A tap — and if the press was armed, it is the second of two.
        _lastTap = pressed.Armed ? null : (side, at);
        return null;
    }

    /// <summary>
    /// On the expected side a lone tap means the gesture fell short; on the other side the hint
    /// names the side used.
    /// </summary>
    private DemoHint LoneTapHint(TriggerSide side) =>
        side == Side ? (Kind == DemoKind.DoubleTap ? new DemoHint.TapTwice() : new DemoHint.HoldLonger()) : new DemoHint.WrongSide(side);
}
