namespace Galsaria.Core;

/// <summary>
/// What the monitor has observed completely enough to announce. Every variant except
/// <see cref="Disarmed" /> carries the side it happened on.
/// </summary>
public abstract record Gesture
{
    /// <summary>
    /// The private constructor means no type outside this record can derive from it.
    /// </summary>
    private Gesture()
    {
    }

    public sealed record DoubleTap(TriggerSide Side) : Gesture;

    /// <summary>
    /// One of these per physical hold.
    /// </summary>
    public sealed record Armed(TriggerSide Side) : Gesture;

    /// <summary>The key has been held past its timeout.</summary>
    public sealed record LongPress(TriggerSide Side) : Gesture;

    /// <summary>
    /// Carries no side, unlike every other variant.
    /// </summary>
    public sealed record Disarmed : Gesture;
}
