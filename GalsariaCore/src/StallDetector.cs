namespace Galsaria.Core;

/// <summary>
/// Tells from the gaps between a periodic timer's firings whether the process was stalled:
/// a firing that comes further apart from the previous one than the period allows for.
/// </summary>
public sealed class StallDetector
{
    private readonly TimeSpan _period;
    private readonly TimeSpan _lateness;
    private TimeSpan? _lastFire;

    /// <param name="period">The interval the owner's timer runs it at.</param>
    /// <param name="lateness">
    /// How far late a callback may be before the gap is called a stall.
    /// </param>
    public StallDetector(TimeSpan period, TimeSpan lateness)
    {
        _period = period;
        _lateness = lateness;
    }

    /// <returns>
    /// Whether the gap since the previous firing was a stall rather than the timer doing what it
    /// was asked. The first firing is never one, for there is no gap to have measured.
    /// </returns>
    public bool Fired(TimeSpan now)
    {
        // With no earlier firing the subtraction is null and the pattern fails. With a period of
        // 0.1 s and lateness of 0.05 s, a gap of 0.16 s is a stall and 0.15 s is not.
        var stalled = now - _lastFire is { } gap && gap > _period + _lateness;
        // Stalled firings are recorded too, so the next gap is measured from them.
        _lastFire = now;
        return stalled;
    }
}
