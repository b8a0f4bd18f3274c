using System.Collections.Generic;

namespace Galsaria.Core;

/// <summary>What the demo's Show me does on screen, at one point in time — driven by a timer.</summary>
/// <param name="At">Seconds after Show me was pressed.</param>
/// <param name="Key">A key event to play, if this moment has one.</param>
/// <param name="Gesture">
/// What the animation is doing, which is what the captions and the key's shape should follow.
/// </param>
public readonly record struct ShowMeMoment(double At, KeyEvent? Key, Gesture? Gesture);

/// <summary>
/// The timeline <i>Show me</i> plays: the same key events a correct two-key gesture arrives as, at the
/// same relative times — so watching it is practising it, not a separate diagram of the idea.
/// </summary>
/// <remarks>
/// The double tap is two full taps, each a <c>Down</c> then an <c>Up</c>; the long press is a <c>Down</c>
/// held until it arms, then released.
/// </remarks>
public static class ShowMe
{
    // Tap 110 ms, gap 120 ms, hold 0.75 s; the long press arms at 0.5 s.
    private const double Tap = .11;
    private const double Gap = .12;
    private const double Hold = .75;
    /// <summary>
    /// Equals DemoCoach.MinLongPress, where a hold becomes a long press.
    /// </summary>
    private const double Armed = .5;

    /// <summary>
    /// DoubleTap plays events at 0, 0.11, 0.23 and 0.34 s. Its taps of 0.11 fit DemoCoach's 0.30 cap
    /// and its 0.12 gap fits the 0.35 limit. The long press releases at 0.75, inside the 0.5–2.0
    /// window.
    /// </summary>
    public static IReadOnlyList<ShowMeMoment> Timeline(TriggerSide side, DemoKind kind)
    {
        // The same timeline serves either side and both gestures — what differs is which key and which
        // gesture the captions name.
        static int Shift(TriggerSide side) => KeyMapper.VirtualKeyOf(side);
        // IsOwn is false, so played events count as the user's keys and DemoCoach tracks them as
        // held Shifts.
        KeyEvent Down(TriggerSide side) => new(Shift(side), IsUp: false, IsOwn: false);
        KeyEvent Up(TriggerSide side) => new(Shift(side), IsUp: true, IsOwn: false);

        // Any kind other than DoubleTap plays the long press.
        return kind switch
        {
            DemoKind.DoubleTap =>
            [
                new(0, Down(side), null),
                new(Tap, Up(side), null),
                new(Tap + Gap, Down(side), null),
                new(Tap + Gap + Tap, Up(side), new Gesture.DoubleTap(side)),
            ],
            _ =>
            [
                new(0, Down(side), null),
                new(Armed, null, new Gesture.Armed(side)), // no event of its own — the hold is what arms it
                new(Hold, Up(side), new Gesture.LongPress(side)),
            ],
        };
    }
}
