namespace Galsaria.Core;

/// <summary>Tracks arm/release for the hold menu with a generation counter.</summary>
/// <remarks>
/// Each arm, disarm and release starts a new generation, so a verdict that arrives after a
/// later press or disarm is discarded.
/// </remarks>
public sealed class HoldCheck
{
    private readonly Func<Task<bool>> _admits;
    private int _turn;
    private (int, TriggerSide, Task<bool>)? _armed;

    public HoldCheck(Func<Task<bool>> admits)
    {
        _admits = admits;
    }

    /// <summary>Whether the verdict for this press is one to start on, judged once it is back.</summary>
    public async Task<bool> Armed(TriggerSide side)
    {
        // The turn is taken before awaiting, so any Armed, Disarmed or Released during the wait
        // makes this return false, even on a true verdict.
        var turn = ++_turn;
        var judged = _admits();
        _armed = (turn, side, judged);
        return await judged && turn == _turn;
    }

    public void Disarmed() { _turn++; _armed = null; }

    /// <summary>
    /// Reuses the armed verdict when it belongs to the current generation and the same side;
    /// otherwise judges afresh. True only if no later generation superseded this release.
    /// </summary>
    public async Task<bool> Released(TriggerSide side)
    {
        var judgement = _armed is (var armedTurn, var pressed, var judged) && armedTurn == _turn && pressed == side
            ? judged : _admits();
        // This bump also makes a still-pending Armed return false, so only the release acts on a
        // shared verdict.
        var turn = ++_turn;
        _armed = null;
        return await judgement && turn == _turn;
    }
}

/// <summary>
/// Waits for a menu's keys and hands them over once, in order.
/// </summary>
public sealed class MenuWait
{
    private (int Number, List<MenuAction> Keys)? _waiting;

    /// <summary>
    /// Replaces any earlier wait and its keys.
    /// </summary>
    public void Begin(int number) => _waiting = (number, []);

    /// <summary>Files a key under its menu; Close ends the wait instead of joining it.</summary>
    public void Key(int number, MenuAction action)
    {
        if (_waiting is not (var n, var keys) || n != number) return;
        // After Close, End for this menu returns null.
        if (action is MenuAction.Close) { _waiting = null; return; }
        keys.Add(action);
    }

    public void Drop() => _waiting = null;

    /// <summary>The keys if the wait is still this menu's; nothing once another has taken it.</summary>
    public IReadOnlyList<MenuAction>? End(int number)
    {
        if (_waiting is not (var n, var keys) || n != number) return null;
        _waiting = null;
        // Hands over the list itself. The wait is cleared first, so no later Key can add to it.
        return keys;
    }
}
