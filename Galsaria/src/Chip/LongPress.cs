namespace Galsaria.Chip;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galsaria.Core;
using Rect = Galsaria.Core.Rect;

/// <summary>
/// The hold menu's life: the ready chip while an admitted hold is armed, then, when the listener
/// opens an exchange for the released hold, the choice menu by the anchor, with the keys that came
/// before it showed. Every call comes on the UI thread.
/// </summary>
internal sealed class LongPress
{
    private readonly Func<TriggerSide, IReadOnlyList<Rewrite>> _choices;
    private readonly Func<Lining> _lining;
    private readonly Action<int> _closeMenu;
    private readonly Action<Rewrite> _picked;
    private readonly Func<Rect> _anchor;
    private readonly Action _dismissed;
    private readonly HoldCheck _check;
    private readonly MenuWait _wait = new();
    /// <summary>
    /// The ready chip of the armed hold, null while none shows.
    /// </summary>
    private ChipWindow? _ready;
    /// <summary>
    /// The menu on screen and the number of its exchange.
    /// </summary>
    private (ChoiceMenu Menu, int Number)? _shown;

    public LongPress(Func<TriggerSide, IReadOnlyList<Rewrite>> choices, Func<Task<bool>> admits, Func<Lining> lining,
        Action<int> closeMenu, Action<Rewrite> picked, Func<Rect> anchor, Action dismissed)
    {
        _choices = choices;
        _lining = lining;
        _closeMenu = closeMenu;
        _picked = picked;
        _anchor = anchor;
        _dismissed = dismissed;
        _check = new HoldCheck(admits);
    }

    /// <summary>An armed hold shows the ready chip once the check admits it and there is something to choose; a disarmed one takes it away.</summary>
    public async void Handle(Gesture gesture)
    {
        switch (gesture)
        {
            case Gesture.Armed(var side):
                // False when a later arm, disarm or release overtook this verdict; no choices, no chip.
                if (!await _check.Armed(side) || _choices(side).Count == 0) return;
                Retire();
                _ready = new ChipWindow();
                _ready.Show(side == TriggerSide.Left ? new ChipState.ReadyLeft() : new ChipState.ReadyRight(), _anchor(), _lining());
                break;
            case Gesture.Disarmed:
                Disarm();
                break;
        }
    }

    /// <summary>
    /// The listener opened exchange <paramref name="number"/> for a released hold: the menu shows
    /// if the hold is admitted and there is something to choose, otherwise the exchange closes.
    /// </summary>
    public async void Open(TriggerSide side, int number)
    {
        Retire();
        // A newer exchange replaces a menu still on screen.
        _shown?.Menu.Dismiss();
        // The choices are read before the verdict's wait, for the window the hold was made over.
        var choices = _choices(side);
        _wait.Begin(number);
        var admitted = await _check.Released(side);
        // Null when a Close key, a click, Close or a newer exchange ended the wait first.
        var keys = _wait.End(number);
        if (!admitted || choices.Count == 0 || keys is null)
        {
            _closeMenu(number);
            _dismissed();
            return;
        }

        ChoiceMenu? menu = null;
        menu = new ChoiceMenu(side, choices, Look.Current(_lining()), choice => Closed(menu!, number, choice));
        _shown = (menu, number);
        // The keys that waited act in order before the menu shows; one of them may close it.
        foreach (var key in keys) menu.Apply(key);
        if (_shown?.Menu == menu) menu.ShowAt(_anchor());
    }

    /// <summary>A menu key of exchange <paramref name="number"/>: to the menu when it shows, to the wait until then.</summary>
    public void Key(int number, MenuAction action)
    {
        if (_shown is (var menu, var shown) && shown == number) menu.Apply(action);
        else _wait.Key(number, action);
    }

    /// <summary>A mouse button went down: off the menu, it closes the menu, and a menu not yet shown never shows.</summary>
    public void Pressed()
    {
        _wait.Drop();
        if (_shown is not (var menu, _)) return;
        // A pointer that cannot be read counts as off the menu.
        if (!NativeMethods.GetCursorPos(out var point) || !menu.Contains(point.X, point.Y)) menu.Dismiss();
    }

    /// <summary>Closes the menu without a choice, and keeps one still waiting from showing.</summary>
    public void Close()
    {
        _wait.Drop();
        _shown?.Menu.Dismiss();
    }

    /// <summary>Ends the hold: its ready chip goes, and a verdict still pending no longer opens anything.</summary>
    public void Disarm()
    {
        _check.Disarmed();
        Retire();
    }

    /// <summary>Whichever way the menu went, its exchange ends, with the choice or without one.</summary>
    private void Closed(ChoiceMenu menu, int number, Rewrite? choice)
    {
        if (_shown?.Menu == menu) _shown = null;
        _closeMenu(number);
        if (choice is not null) _picked(choice);
        else _dismissed();
    }

    private void Retire()
    {
        _ready?.Retire();
        _ready = null;
    }
}
