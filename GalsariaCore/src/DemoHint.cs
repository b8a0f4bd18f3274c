namespace Galsaria.Core;

/// <summary>
/// A short, learner-facing note attached to a stimulus. The hierarchy is closed on
/// purpose – the set of "you tapped too soon / too late / wrong side" cases is
/// finite, so only the nested cases below can derive from it.
///
/// Records give us structural equality and <c>with</c>-expressions for free.
/// </summary>
public abstract record DemoHint
{
    /// <summary>Stable wire/JSON discriminator.</summary>
    public abstract string Name { get; }

    /// <summary>
    /// Private, so only the nested records below can derive; a new case must be added here.
    /// </summary>
    private DemoHint()
    {
    }

    /// <summary>
    /// No fields, so all TapTwice instances compare equal, as with the other empty cases.
    /// </summary>
    public sealed record TapTwice() : DemoHint
    {
        /// <summary>
        /// Name is computed, so it takes no part in equality.
        /// </summary>
        public override string Name => "tapTwice";
    }

    public sealed record TooSlow() : DemoHint
    {
        public override string Name => "tooSlow";
    }

    public sealed record HoldLonger() : DemoHint
    {
        public override string Name => "holdLonger";
    }

    public sealed record HeldTooLong() : DemoHint
    {
        public override string Name => "heldTooLong";
    }

    public sealed record Interrupted() : DemoHint
    {
        public override string Name => "interrupted";
    }

    public sealed record OneAtATime() : DemoHint
    {
        public override string Name => "oneAtATime";
    }

    /// <summary>
    /// Equality also compares Side, so two WrongSide hints with different sides are unequal though
    /// both report "wrongSide".
    /// </summary>
    public sealed record WrongSide(TriggerSide Side) : DemoHint
    {
        public override string Name => "wrongSide";
    }

    public sealed record TapOnHoldStep() : DemoHint
    {
        public override string Name => "tapOnHoldStep";
    }

    public sealed record HoldOnTapStep() : DemoHint
    {
        public override string Name => "holdOnTapStep";
    }

    public sealed record ChipShowing() : DemoHint
    {
        public override string Name => "chipShowing";
    }

    public sealed record MenuClosed() : DemoHint
    {
        public override string Name => "menuClosed";
    }

    public sealed record MenuEmpty() : DemoHint
    {
        public override string Name => "menuEmpty";
    }
}
