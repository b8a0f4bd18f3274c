using Galsaria.Core;

namespace Galsaria.Text;

/// <summary>
/// Reads the foreground selection by sending the copy chord and putting the earlier clipboard back.
/// It pastes over the selection only after a second copy shows the same text.
/// </summary>
internal sealed class SelectionClipboard(
    SystemClipboard clipboard, IForegroundProbe foreground, ITargetProbe focus, IOperationalLog log)
    : ISelectionClipboard
{
    private sealed record CopyMade(Snapshot Before, Copied? Copied);

    /// <summary>
    /// The copy counts as landed once the clipboard sequence moves. It is polled every 8 ms for up
    /// to 400 ms, about 50 checks.
    /// </summary>
    static readonly TimeSpan CopyWait = TimeSpan.FromMilliseconds(400);
    static readonly TimeSpan CopyPoll = TimeSpan.FromMilliseconds(8);

    /// <summary>
    /// Settled means no sequence change for 30 ms, capped at 300 ms in all.
    /// </summary>
    static readonly TimeSpan CopySettle = TimeSpan.FromMilliseconds(30);
    static readonly TimeSpan CopySettleLimit = TimeSpan.FromMilliseconds(300);

    static readonly TimeSpan PastePoll = TimeSpan.FromMilliseconds(10);

    /// <summary>
    /// Our paste text that was left on the clipboard unread. Write reuses its sequence.
    /// </summary>
    PendingPaste? _left;

    public Task<string?> CopySelection() => Task.Run<string?>(async () =>
    {
        var copied = await Copy(foreground.Current()).ConfigureAwait(false);

        if (copied is null)
        {
            return null;
        }

        PutBack(copied);
        // A line copy with no selection yields null, not the whole line.
        return copied.Copied is { Text: { } text } made && !LineCopy.IsLineCopy(made.Formats, made.VsCodeEditorData) ? text : null;
    });

    public Task<PasteOutcome> PasteOverSelection(string result, string selection) => Task.Run(async () =>
    {
        (nint Window, nint ProcessId, string Executable, bool IsOwn, Rect? Anchor) target = foreground.Current();

        // A second copy confirms the selection still matches before anything is overwritten.
        var copy = await Copy(target).ConfigureAwait(false);
        if (copy is null)
        {
            return Skipped(PasteOutcome.NotPasted, "no_second_copy");
        }

        if (copy.Copied is not { Text: {} text } || LineCopy.IsLineCopy(copy.Copied.Formats, copy.Copied.VsCodeEditorData) || !TextMatch.Same(text, selection))
        {
            PutBack(copy);
            return Skipped(PasteOutcome.Mismatched, copy.Copied?.Text is null ? "nothing_copied" : "other_text");
        }

        if (!await TakesPaste(target.Window).ConfigureAwait(false))
        {
            return NoPaste(copy, "not_editable");
        }

        if (!await KeySender.ModifiersUp().ConfigureAwait(false))
        {
            return NoPaste(copy, "modifier_held");
        }

        if (!IsInFront(target))
        {
            return NoPaste(copy, "moved");
        }

        var ours = clipboard.WriteForPaste(result, target.Window, copy.Copied.Sequence);

        if (ours is null)
        {
            // A newer sequence means another writer got in first, so the clipboard is left alone.
            if (SystemClipboard.Sequence != copy.Copied.Sequence)
            {
                return Skipped(PasteOutcome.NewerCopy, "written_before_paste");
            }

            PutBack(copy);
            return Skipped(PasteOutcome.NotPasted, "clipboard_busy");
        }

        // Taken before the chord, so a read that comes straight after it still counts.
        var pastedAt = SystemClipboard.Now;

        ours.Sent();

        if (!IsInFront(target) || !KeySender.Chord(0x56))
        {
            return Unpasted(copy, ours);
        }

        while (true)
        {
            var step = ClipboardPutBack.Next(pastedAt, ours.LastReadAt, clipboard.IsOwn(ours), SystemClipboard.Now);
            switch (step)
            {
                case PutBackStep.Wait wait:
                    // Clamped to 0..10 ms, so the wait is never negative and the state is
                    // rechecked often.
                    await Task.Delay(
                        TimeSpan.FromTicks(Math.Clamp((wait.Until - SystemClipboard.Now).Ticks, 0, PastePoll.Ticks)))
                        .ConfigureAwait(false);
                    continue;
                case PutBackStep.PutBack:
                    clipboard.Restore(copy.Before, ours.Sequence);
                    return PasteOutcome.Pasted;
                case PutBackStep.KeepNewer:
                    return Skipped(PasteOutcome.NewerCopy, "written_before_read");
                default:
                    // Never read: our text stays on the clipboard and is remembered for Write.
                    Volatile.Write(ref _left, ours);
                    return Skipped(PasteOutcome.Unread, "never_read");
            }
        }
    });

    public Task Write(string text) => Task.Run(() =>
    {
        // Exchange hands the pending paste to one caller only.
        var pending = Interlocked.Exchange(ref _left, null);
        clipboard.Write(text, false, pending?.Text == text ? pending.Sequence : null);
    });

    private async Task<CopyMade?> Copy((nint Window, nint ProcessId, string Executable, bool IsOwn, Rect? Anchor) target)
    {
        if (target.IsOwn || !await KeySender.ModifiersUp().ConfigureAwait(false) || !IsInFront(target))
        {
            return null;
        }

        var before = clipboard.Save();
        // The snapshot comes before the chord so the user's clipboard can be put back.
        if (before is null || !IsInFront(target) || !KeySender.Chord(0x43))
        {
            return null;
        }

        var waited = System.Diagnostics.Stopwatch.StartNew();
        while (SystemClipboard.Sequence == before.Sequence)
        {
            if (waited.Elapsed > CopyWait)
            {
                // On timeout, Copied is null, so PutBack restores nothing.
                return new CopyMade(before, null);
            }

            await Task.Delay(CopyPoll).ConfigureAwait(false);
        }

        var sequence = await Settled().ConfigureAwait(false);

        // An unreadable copy keeps its sequence so PutBack can still restore.
        return new CopyMade(before, clipboard.Read() ?? new Copied(null, [], null, sequence));
    }

    /// <summary>
    /// Example: changes at 10 and 40 ms return at about 70 ms. Constant changes stop at 300 ms.
    /// </summary>
    private static async Task<uint> Settled()
    {
        var last = SystemClipboard.Sequence;
        var still = System.Diagnostics.Stopwatch.StartNew();
        var limit = System.Diagnostics.Stopwatch.StartNew();
        while (still.Elapsed < CopySettle && limit.Elapsed < CopySettleLimit)
        {
            await Task.Delay(CopyPoll).ConfigureAwait(false);
            if (SystemClipboard.Sequence != last)
            {
                last = SystemClipboard.Sequence;
                still.Restart();
            }
        }

        return last;
    }

    private async Task<bool> TakesPaste(nint window)
    {
        // Only Chromium windows are probed, and the rest are assumed to accept a paste.
        if (!SystemClipboard.IsChromium(window))
        {
            return true;
        }

        FocusFacts? facts;
        try
        {
            facts = await focus.Focus().WaitAsync(TargetGate.FocusLimit).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A timeout or a failed probe leaves facts unknown, logged as "unknown".
            facts = null;
        }

        var takes = FocusRule.TakesPaste(facts, true);
        log.Write(LogLevel.Info, "clipboard", "paste.focus",
        [
            LogField.Of("verdict", facts is null ? "unknown" : takes ? "takes_paste" : "not_editable"),
            LogField.Of("controlType", facts?.ControlType),
            LogField.Of("textPattern", facts?.HasTextPattern.ToString()),
            LogField.Of("readOnly", facts?.IsReadOnly?.ToString()),
        ]);
        return takes;
    }

    private PasteOutcome NoPaste(CopyMade copy, string reason)
    {
        // Callers reach here only after text was copied, so Copied is set.
        if (SystemClipboard.Sequence != copy.Copied!.Sequence)
        {
            return Skipped(PasteOutcome.NewerCopy, "written_before_paste");
        }

        PutBack(copy);
        return Skipped(PasteOutcome.NotPasted, reason);
    }

    private PasteOutcome Unpasted(CopyMade copy, PendingPaste ours)
    {
        // A value from Restore means the user's clipboard is back.
        if (clipboard.Restore(copy.Before, ours.Sequence).HasValue)
        {
            return Skipped(PasteOutcome.NotPasted, "no_ctrl_v");
        }

        if (!clipboard.IsOwn(ours))
        {
            return Skipped(PasteOutcome.NewerCopy, "written_after_write");
        }

        Volatile.Write(ref _left, ours);
        return Skipped(PasteOutcome.NotPasted, "no_ctrl_v");
    }

    private PasteOutcome Skipped(PasteOutcome outcome, string reason)
    {
        log.Write(LogLevel.Info, "clipboard", "paste.skipped", [LogField.Of("reason", reason)]);
        return outcome;
    }

    private bool IsInFront((nint Window, nint ProcessId, string Executable, bool IsOwn, Rect? Anchor) target)
    {
        (nint Window, nint ProcessId, string Executable, bool IsOwn, Rect? Anchor) now = foreground.Current();
        return !now.IsOwn && now.Window == target.Window && now.ProcessId == target.ProcessId;
    }

    private void PutBack(CopyMade copy)
    {
        // Restore only while the clipboard still holds our copy. Anything newer is kept.
        if (copy.Copied is { } copied && SystemClipboard.Sequence == copied.Sequence)
        {
            clipboard.Restore(copy.Before, null);
        }
    }
}
