namespace Galsaria.Core;

/// What the chip is doing now.
public abstract record ChipState {
    /// <summary>
    /// Private so only the records nested here can derive; a switch over ChipState has just these
    /// states to handle.
    /// </summary>
    private ChipState() { }

    public sealed record ReadyLeft:    ChipState;
    public sealed record ReadyRight:   ChipState;
    public sealed record Correcting:   ChipState;
    public sealed record Translating:  ChipState;
    public sealed record Done:         ChipState;
    public sealed record Copied:       ChipState;
    /// Had nothing to work on: nothing was selected. Not a failure.
    public sealed record NothingSelected:
        ChipState;
    /// The key of the dialogue that says why it failed.
    public sealed record Failed(string WordsKey):
        ChipState;
}
