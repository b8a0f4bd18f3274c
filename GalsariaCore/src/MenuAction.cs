namespace Galsaria.Core;

/// <summary>
/// Everything the hold menu can be told to do by a key.
/// </summary>
public abstract record MenuAction
{
    /// <summary>
    /// The private constructor limits derived records to the nested ones, so this set of actions is
    /// closed.
    /// </summary>
    MenuAction() { }

    public sealed record None : MenuAction;
    public sealed record Up : MenuAction;
    public sealed record Down : MenuAction;
    public sealed record Pick : MenuAction;
    public sealed record PickNumber(int Number) : MenuAction;
    public sealed record Close : MenuAction;
}
