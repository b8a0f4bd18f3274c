namespace Galsaria.Core;

/// <summary>
/// Clears the sticky keys hotkey flag while a second tap of a trigger may be under way, so that
/// tapping Shift repeatedly does not bring up the sticky keys prompt, and puts the flag back once
/// the tap is over - unless somebody else has changed the settings in the meantime.
/// </summary>
public sealed class StickyKeysCover
{
    /// <summary>The time a release is given before the flag goes back.</summary>
    public const double Back = 0.02;

    /// <summary>
    /// The longest the flag stays cleared for a single press, so that a press that is followed by
    /// nothing does not leave the settings changed.
    /// </summary>
    public const double Limit = 1.0;

    /// <summary>
    /// The interval at which a held key is checked, and at which a refused restore is retried.
    /// </summary>
    public const double Check = 0.1;

    /// <summary>
    /// Settings are taken out only while this bit is clear and Hotkey is set; see TakeOut.
    /// </summary>
    private const uint On = 1u;
    private const uint Hotkey = 4u;

    /// <summary>
    /// How many taps - not releases - are remembered.
    /// </summary>
    private const int Counted = 4;

    /// <summary>
    /// One entry per press; Released marks the last two true when a double tap completes.
    /// </summary>
    private readonly List<bool> _isOfDoubleTap; // bounded to Counted entries
    private readonly IOperationalLog _log;

    private IStickyKeys _system;
    private Func<int, bool> _isDown;
    private Func<double> _now;
    private Func<bool> _mayCover;

    private TriggerSide? _side;
    /// <summary>
    /// Non-null while this cover counts the flag as cleared; NextTick relies on _held or _backAt
    /// being set whenever it is.
    /// </summary>
    private (uint Cleared, uint? StoredBefore)? _out;   // the flags as written, and the stored value before
    private bool _writtenByAnother;
    private (double GiveUp, double Observe)? _held;     // the second tap, until the key comes back
    private double? _backAt;                            // when the flag is to go back

    public StickyKeysCover(
        IStickyKeys system, Func<int, bool> isDown, Func<double> now, Func<bool> mayCover, IOperationalLog? log = null)
    {
        _system = system;
        _isDown = isDown;
        _now = now;
        _mayCover = mayCover;
        _log = log ?? NullOperationalLog.Instance;
        _isOfDoubleTap = [];
    }

    /// <summary>
    /// When <see cref="Tick" /> must be called again even though the key has not come back: the
    /// moment the timeout ends the hold, the moment the key is to be checked, or the moment the
    /// flag is to be restored.
    /// </summary>
    public double? NextTick =>
        _out is null ? null : _backAt ?? Math.Min(_held!.Value.GiveUp, _held.Value.Observe);

    public void Handle(TriggerInput input, bool firstTapPending, Gesture gesture)
    {
        var at = _now();

        // Interrupts and chords end the streak and restore the flag at once.
        if (input is not TriggerInput.Trigger t || t.OtherModifiers)
        {
            // Anything but a lone trigger is not a tap.
            StartOver(at);
            return;
        }

        if (t.IsDown)
        {
            Pressed(t.Side, firstTapPending, at);
        }
        else
        {
            Released(gesture, at);
        }
    }

    /// <summary>
    /// While the key is held, ends the hold once it times out or once the key is found to be up
    /// without its release having been seen; otherwise puts the flag back once it is due.
    /// </summary>
    public void Tick()
    {
        var at = _now();

        if (_out is null)
        {
            return;
        }

        // The timeout is tested first, so a key still down at GiveUp is restored whatever the
        // check says.
        if (_held is (var giveUp, var observe))
        {
            if (at >= giveUp)
            {
                Recovering("timeout");
                PutBack(at);
            }
            else if (at >= observe && !_isDown(KeyMapper.VirtualKeyOf(_side!.Value)))
            {
                Recovering("release_lost");
                PutBack(at);
            }
            else if (at >= observe)
            {
                // Key still down: look again after Check. GiveUp stays put, so a press at 10.0 is
                // given up at 11.0 regardless.
                _held = (giveUp, at + Check);
            }

            return;
        }

        // False while _backAt is null, as with any nullable comparison.
        if (at >= _backAt)
        {
            PutBack(at);
        }
    }

    /// <summary>
    /// The key was never reported back - a lost transition - so the flag is put back now.
    /// </summary>
    public void Unheard()
    {
        if (_out is not null)
        {
            Recovering("unheard");
            PutBack(_now());
        }
    }

    /// <summary>
    /// Somebody else has written the settings; from now on a restore leaves their value alone.
    /// </summary>
    public void Announced()
    {
        // Stays set until the next successful TakeOut, even when nothing is cleared now.
        _writtenByAnother = true;

        if (_out is not null)
        {
            Recovering("settings_change");
        }
    }

    /// <summary>
    /// Logs why the cover is recovering, while the flag is cleared.
    /// </summary>
    public void Recovering(string reason)
    {
        if (_out is (var flags, _))
        {
            _log.Write(LogLevel.Info, "sticky-keys", "stickyKeys.recovered", LogField.Of("reason", reason), Hex(flags));
        }
    }

    private static LogField Hex(uint flags) => LogField.Of("flags", $"0x{flags:X}");

    /// <summary>
    /// Reading the flags first keeps this from writing a value that already holds, or one that
    /// somebody else has written since.
    /// </summary>
    /// <returns>
    /// Whether the settings are back as they were - including having never been taken - or
    /// given up on once somebody else's write so that nothing is taken from them a second time.
    /// </returns>
    public bool PutBack()
    {
        if (_out is not (var cleared, var storedBefore))
        {
            return true;
        }

        // A failed Read counts as refused. The flag counts as back if already set, is given up if
        // the settings are someone else's, and is otherwise written with every other bit kept.
        if (_system.Read() is { } flags
            && ((flags & Hotkey) != 0 || IsTheirs(flags, cleared, storedBefore) || _system.Set(flags | Hotkey)))
        {
            // Clearing all three leaves NextTick with nothing to schedule.
            _out = null;
            _held = null;
            _backAt = null;
            return true;
        }

        _log.Write(LogLevel.Warn, "sticky-keys", "stickyKeys.putBackRefused", Hex(cleared));
        return false;
    }

    private void Pressed(TriggerSide side, bool firstTapPending, double at)
    {
        if (_side != side)
        {
            // A change of sides - or the first one this instance sees - starts a new streak.
            StartOver(at);
            _side = side;
        }

        // A press may be a second tap when a first one is pending and this cover has seen an
        // earlier tap, or when a recent tap was part of a double tap.
        var secondTap = firstTapPending && _isOfDoubleTap.Count > 0 || _isOfDoubleTap.Contains(true);
        _isOfDoubleTap.Add(false);

        // Dropping the oldest keeps four entries, so a double tap counts only while its entries
        // are among the last four presses.
        if (_isOfDoubleTap.Count > Counted)
        {
            _isOfDoubleTap.RemoveAt(0);
        }

        // _mayCover is asked only for a possible second tap.
        if (secondTap && _mayCover() && TakeOut())
        {
            // A press at 10.0 is given up at 11.0 and first checked at 10.1.
            _held = (at + Limit, at + Check);
            _backAt = null;
        }
    }

    /// <summary>
    /// This does not restore anything at once: the flag goes back <see cref="Back" /> after the
    /// release, once the key has settled.
    /// </summary>
    private void Released(Gesture gesture, double at)
    {
        if (gesture is Gesture.DoubleTap)
        {
            // Marks this press and the one before; Math.Max covers a list with a single entry.
            for (var i = Math.Max(0, _isOfDoubleTap.Count - 2); i < _isOfDoubleTap.Count; i++)
            {
                _isOfDoubleTap[i] = true;
            }
        }

        // The release of a press this cover did not hold schedules nothing.
        if (_held is not null)
        {
            _held = null;
            // A release at 10.3 lets the flag go back at the first Tick from 10.32 on.
            _backAt = at + Back;
        }
    }

    private void StartOver(double at)
    {
        _side = null;
        _isOfDoubleTap.Clear();
        // Restores at once rather than after Back.
        PutBack(at);
    }

    /// <summary>
    /// Rescheduled rather than reported as failed: a refused restore is tried again after
    /// <see cref="Check" />.
    /// </summary>
    private void PutBack(double at)
    {
        if (!PutBack())
        {
            // Dropping _held sends Tick to the _backAt branch for the retry.
            _held = null;
            _backAt = at + Check;
        }
    }

    /// <returns>
    /// Whether the hotkey flag is clear by this cover's doing.
    /// </returns>
    private bool TakeOut()
    {
        if (_out is (var cleared, _))
        {
            // Still as written: kept without writing again.
            if (_system.Read() == cleared)
            {
                return true;
            }

            // Somebody else wrote the settings since they were taken out.
            Recovering("settings_change");

            // A refused restore leaves the flag out, still by this cover's doing.
            if (!PutBack())
            {
                return true;
            }
        }

        // Nothing is taken when the read fails, the hotkey bit is already clear, or On is set.
        if (_system.Read() is not { } flags || (flags & Hotkey) == 0 || (flags & On) != 0)
        {
            return false;
        }

        // The value that takes the flag out keeps all of the other settings.
        var written = flags & ~Hotkey;
        // Captured before writing so that a later change to the stored value shows another writer.
        var storedBefore = _system.Stored();

        if (!_system.Set(written))
        {
            return false;
        }

        _out = (written, storedBefore);
        // Announcements from before this take no longer count.
        _writtenByAnother = false;
        return true;
    }

    /// <summary>
    /// Whether the current settings are somebody else's: the stored value changed since the flag
    /// was taken out - unless it now lacks the hotkey flag - or another writer was announced and
    /// the flags still read as this cover left them.
    /// </summary>
    private bool IsTheirs(uint now, uint cleared, uint? storedBefore)
    {
        var stored = _system.Stored();

        if (stored != storedBefore)
        {
            return stored is not { } takenByItself || (takenByItself & Hotkey) != 0;
        }

        // Stored value unchanged: theirs only after an announcement and while the flags still read
        // as this cover wrote them.
        return _writtenByAnother && now == cleared;
    }
}
