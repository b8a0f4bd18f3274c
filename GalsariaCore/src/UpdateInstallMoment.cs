namespace Galsaria.Core;

/// <summary>
/// When applying a staged update is harmless. Told apart at the type rather than by comparing against
/// default(TimeSpan): a measured idle span that happens to be zero is a reading, not an absent one.
/// </summary>
public abstract record UpdateInstallMoment {
    /// <summary>
    /// The private constructor leaves Tick and Away as the only kinds, so AllowsInstall covers
    /// every case.
    /// </summary>
    private UpdateInstallMoment() { }

    /// <summary>
    /// An update installs only while nothing is in flight, no window is open, and the user is either
    /// away or has been idle for at least <see cref="IdleThreshold"/>.
    /// </summary>
    public bool AllowsInstall(bool isBusy, bool hasOpenWindow)
        => !isBusy && !hasOpenWindow && (this is Away || this is Tick tick && tick.Idle >= IdleThreshold);

    /// <summary>
    /// The idle time between two tick counts, taken in unsigned millisecond arithmetic so the counter's
    /// wrap every ~49.7 days still gives the right span.
    /// </summary>
    public static TimeSpan IdleDuration(uint lastInputTick, uint nowTick)
        => TimeSpan.FromMilliseconds(nowTick - lastInputTick);

    /// <summary>Idle time this long lets the staged update install on the timer's tick.</summary>
    public static readonly TimeSpan IdleThreshold = TimeSpan.FromMinutes(10);
    /// <summary>
    /// With a tick each minute, an install lands at most about a minute past the ten-minute
    /// threshold.
    /// </summary>
    public static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// How often the feed is asked on its own, so a user on a long session learns of a new release
    /// without being the one to ask.
    /// </summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

    /// <summary>Idle time the timer has measured since the last input.</summary>
    public sealed record Tick(TimeSpan Idle) : UpdateInstallMoment;

    /// <summary>
    /// Away allows an install with no idle reading; only a busy state or an open window still holds
    /// it back.
    /// </summary>
    public sealed record Away : UpdateInstallMoment;
}
