namespace Galsaria.Core;
/// <summary>
/// What a gesture means once the screen has decided — see WelcomeDemo.Handle.
/// </summary>
public abstract record WelcomeOutcome
{
    /// <summary>
    /// The private constructor means only the four nested records can ever be a WelcomeOutcome.
    /// </summary>
    private WelcomeOutcome() { }

    public sealed record None : WelcomeOutcome;

    public sealed record Run(TriggerSide Side, RunToken Token) : WelcomeOutcome;

    public sealed record OpenMenu(TriggerSide Side, RunToken Token) : WelcomeOutcome;

    public sealed record Hint(DemoHint Value) : WelcomeOutcome;
}
