namespace Galsaria.Core;

/// <summary>
/// The pure decision behind the hold menu's keyboard: given one physical key event, decide whether
/// the key is swallowed, and from it what to do. Isolated from Win32 so it can be tested.
///
/// While the menu is open its keys are kept from the window beneath. Ctrl, Alt and Win always pass
/// through, and a key pressed while one of them is held closes the menu and passes too.
///
/// A key already down when the menu appears has its repeats swallowed, but its release still goes to
/// the window, so it is never left stranded as held.
/// </summary>
public sealed class MenuKeyRouter
{
    const int Return = 0x0D;
    const int Escape = 0x1B;
    const int ArrowUp = 0x26;
    const int ArrowDown = 0x28;
    const int One = 0x31;
    const int Nine = 0x39;

    static readonly (bool Swallow, MenuAction Action) Passed = (false, new MenuAction.None());
    static readonly HashSet<int> Closing = [0x11, 0x12, 0xA2, 0xA3, 0xA4, 0xA5, 0x5B, 0x5C]; // Ctrl, Alt, Win
    static readonly HashSet<int> Shift = [0x10, 0xA0, 0xA1];

    readonly HashSet<int> _closingHeld = [];
    /// <summary>
    /// These are keys whose press the menu took. Their release must be swallowed too.
    /// </summary>
    readonly HashSet<int> _swallowed = [];
    /// <summary>
    /// These are keys whose press reached the window. Their release must reach it as well.
    /// </summary>
    readonly HashSet<int> _passedDown = [];
    bool _isOpen;

    public void Open() => _isOpen = true;
    public void Close() => _isOpen = false;

    /// <summary>
    /// Drop records for keys that are up but whose release was never seen.
    /// </summary>
    public void ForgetReleased(Func<int, bool> isDown)
    {
        // Without this, a modifier whose release was missed would stay held, and every key would
        // close the menu.
        _closingHeld.RemoveWhere(key => !isDown(key));
        _swallowed.RemoveWhere(key => !isDown(key));
        _passedDown.RemoveWhere(key => !isDown(key));
    }

    public (bool Swallow, MenuAction Action) Route(KeyEvent e)
    {
        // Keys sent by this program itself always pass.
        if (e.IsOwn) return Passed;

        // Modifiers always pass; while one is held, the next key closes the menu.
        if (Closing.Contains(e.VirtualKey))
        {
            if (!e.IsUp) _closingHeld.Add(e.VirtualKey);
            else _closingHeld.Remove(e.VirtualKey);
            return Passed;
        }

        // Shift alone passes through.
        if (Shift.Contains(e.VirtualKey)) return Passed;

        return e.IsUp ? RouteUp(e.VirtualKey) : RouteDown(e.VirtualKey);
    }

    (bool, MenuAction) RouteUp(int key)
    {
        _passedDown.Remove(key);
        // A release is swallowed only when its press was, so the window always sees matching
        // pairs.
        return _swallowed.Remove(key) ? (true, new MenuAction.None()) : Passed;
    }

    (bool, MenuAction) RouteDown(int key)
    {
        var closing = _closingHeld.Count > 0;

        // Held keys repeat; a repeat is answered like the first press.
        if (_swallowed.Contains(key))
            return (true, _isOpen ? closing ? new MenuAction.Close() : ActionOf(key) : new MenuAction.None());

        if (!_isOpen)
        {
            // If the menu opens while this key is held, its repeats are swallowed but its release
            // passes.
            _passedDown.Add(key);
            return Passed;
        }
        if (closing)
        {
            _passedDown.Add(key);                       // the press goes through, so its release must too
            return (false, new MenuAction.Close());
        }

        // Went down before the menu opened: swallow its repeats, but leave its release to pass.
        return _passedDown.Contains(key) ? (true, new MenuAction.None()) : Handled(key);
    }

    (bool, MenuAction) Handled(int key)
    {
        _swallowed.Add(key);
        return (true, ActionOf(key));
    }

    static MenuAction ActionOf(int key) => key switch
    {
        ArrowUp => new MenuAction.Up(),
        ArrowDown => new MenuAction.Down(),
        Return => new MenuAction.Pick(),
        Escape => new MenuAction.Close(),
        >= One and <= Nine => new MenuAction.PickNumber(key - One + 1),
        _ => new MenuAction.None(),
    };
}
