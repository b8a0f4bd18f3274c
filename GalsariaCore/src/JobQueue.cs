namespace Galsaria.Core;

/// <summary>
/// Runs rewrite requests. A gesture is judged the instant it arrives. When it qualifies,
/// the selection is copied <i>there and then</i> and the request runs in the background,
/// with clipboard work taken one turn at a time.
/// </summary>
public sealed class JobQueue
{
    public const string ModelName = "Galsaria server";

    private const string Category = "rewrite";

    private readonly ITextModel _model;
    private readonly Preferences _preferences;
    private readonly ISelectionClipboard _clipboard;
    private readonly IChipHost _chips;
    private readonly IForegroundProbe _foreground;
    private readonly ITargetGate _target;
    private readonly TimeProvider _clock;
    private readonly IClientMetrics? _metrics;
    private readonly IOperationalLog _log;
    /// <summary>
    /// One lane for all clipboard work. A copy and a paste from different requests never run at the
    /// same time.
    /// </summary>
    private readonly SemaphoreSlim _lane = new(1, 1);

    // Remembers what was translated, so a quick second translate puts the original back.
    private readonly Lock _gate = new();
    private readonly TranslationReverts _reverts = new();
    private readonly List<ITimer> _expiries = [];
    private readonly long _started;

    /// <summary>
    /// The number of requests between Job's start and its end. IsBusy reads it.
    /// </summary>
    private int _active;

    public JobQueue
    (
        ITextModel model,
        Preferences preferences,
        ISelectionClipboard clipboard,
        IChipHost chips,
        IForegroundProbe foreground,
        ITargetGate target,
        TimeProvider clock,
        IOperationalLog? log = null,
        IClientMetrics? metrics = null
    )
    {
        _model = model;
        _preferences = preferences;
        _clipboard = clipboard;
        _chips = chips;
        _foreground = foreground;
        _target = target;
        _clock = clock;
        _metrics = metrics;
        _log = log ?? NullOperationalLog.Instance;
        // The base for Now. Revert records and their expiry are timed from this point.
        _started = _clock.GetTimestamp();
    }

    /// <summary>
    /// Whether any request is in flight.
    /// </summary>
    public bool IsBusy => Volatile.Read(ref _active) > 0;

    /// <summary>
    /// A double-tap judged right away: the left trigger key translates, the right one
    /// corrects. The one-tap gestures come back through <see cref="Run(Rewrite)"/> on a
    /// click, holding the choice they were shown with.
    /// </summary>
    public Task Handle(Gesture gesture) => gesture switch
    {
        Gesture.DoubleTap { Side: TriggerSide.Left } => Gated(GestureAction.Translate, Translate),
        Gesture.DoubleTap { Side: TriggerSide.Right } => Gated(GestureAction.Correct, () => new Rewrite.Correct()),
        _ => Task.CompletedTask
    };

    /// <summary>
    /// A choice from a bubble was clicked. It is gated by the action it belongs to.
    /// </summary>
    public Task Run(Rewrite rewrite) => rewrite switch
    {
        Rewrite.TranslateInto _ => Gated(GestureAction.TranslateInto, () => rewrite),
        Rewrite.Restyle _ => Gated(GestureAction.RewriteAs, () => rewrite),
        _ => Gated(rewrite is Rewrite.Correct ? GestureAction.Correct : GestureAction.Translate, () => rewrite)
    };

    /// <summary>
    /// What a trigger key currently offers: empty while the worker is off, the key's
    /// one-tap action is off, or the target window will not take a change. So the bubble
    /// is never shown at all rather than shown with nothing behind it.
    /// </summary>
    public IReadOnlyList<Rewrite> Choices(TriggerSide side)
    {
        // The left key's bubble offers translate-into choices and the right key's offers restyles.
        // Each set is gated by its own one-tap action.
        var action = side == TriggerSide.Left ? GestureAction.TranslateInto : GestureAction.RewriteAs;

        return !IsOff() && _preferences.IsOn(action) && _target.AdmitsWindow() ? _preferences.Choices(side) : [];
    }

    public void Prewarm()
    {
        if (!IsOff() && _target.AdmitsWindow())
        {
            _model.Prewarm();
        }
    }

    private Rewrite Translate()
    {
        var (primary, secondary) = _preferences.TranslatePair;
        return new Rewrite.Translate(primary, secondary);
    }

    /// <summary>
    /// Whether the worker is off is judged per program, by the foreground window's executable file.
    /// </summary>
    private bool IsOff() => _preferences.IsOff(_foreground.Current().Executable);

    /// <summary>
    /// Runs the request only while the worker is on, the action is enabled and the target
    /// window admits a change.
    /// </summary>
    private Task Gated(GestureAction action, Func<Rewrite> rewrite)
    {
        // The factory runs only after the gate passes. A Translate therefore reads the language
        // pair as it is at that moment.
        return !IsOff() && _preferences.IsOn(action) && _target.AdmitsWindow() ? Job(rewrite()) : Task.CompletedTask;
    }

    /// <summary>
    /// Counts the request as in flight for as long as it runs.
    /// </summary>
    private async Task Job(Rewrite rewrite)
    {
        // This runs before the first await, so IsBusy is already true when Handle or Run returns
        // its task.
        Interlocked.Increment(ref _active);
        try
        {
            await RunJob(rewrite).ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Decrement(ref _active);
        }
    }

    private async Task RunJob(Rewrite rewrite)
    {
        // Metrics time the whole request, including the wait for the lane. Log latency uses asked
        // below, which covers only the model call.
        var started = _clock.GetTimestamp();
        (nint Window, nint ProcessId, string Executable, bool IsOwn, Rect? Anchor) at = _foreground.Current();
        if (at.IsOwn)
        {
            return;
        }

        if (!await _target.AdmitsFocus().ConfigureAwait(false))
        {
            return;
        }

        // The field check and the copy share the lane with the paste, so they cannot
        // interleave with another request's clipboard work.
        var hasMoved = false;
        // hasMoved is written inside the lane and read only after the await, so its value is
        // settled by then.
        var selection = await InLane(() =>
        {
            hasMoved = !IsSameField(_foreground.Current(), at);
            return hasMoved ? Task.FromResult<string?>(null) : _clipboard.CopySelection();
        }).ConfigureAwait(false);

        if (hasMoved)
        {
            // The focus moved before the copy, so nothing was copied and nothing is reported.
            return;
        }

        if (string.IsNullOrWhiteSpace(selection))
        {
            if (at.Anchor is not null)
            {
                // This is shown and finished at once. It is a notice only and offers no stop.
                _chips.Show(new ChipState.NothingSelected(), at.Anchor).Finish(new ChipState.NothingSelected());
            }

            return;
        }

        var isTranslation = rewrite is Rewrite.Translate or Rewrite.TranslateInto;
        var kind = KindOf(rewrite);
        var job = new RunningJob(_chips.Show(isTranslation ? new ChipState.Translating() : new ChipState.Correcting(), at.Anchor), () => _log.Write(LogLevel.Info, Category, "job.stopped", LogField.Of("kind", kind)), outcome => _metrics?.Record(ClientMetricEvent.Rewrite(rewrite, outcome, _clock.GetElapsedTime(started))));

        // The chip offers a stop for as long as the request is running.
        job.Chip.OfferStop(job.Stop);

        // Only the double-tap translate undoes. If the selection is a recent translation, the
        // original is pasted back without asking the model. remember is false, so undoing records
        // nothing new.
        if (rewrite is Rewrite.Translate)
        {
            var original = Reverted(selection);
            if (original is not null)
            {
                _log.Write(LogLevel.Info, Category, "job.reverted", LogField.Of("kind", kind));
                await Deliver(original, selection, at, job, kind, false).ConfigureAwait(false);
                return;
            }
        }

        var asked = _clock.GetTimestamp();
        ModelReply reply;
        string result;
        try
        {
            reply = await _model.Reply(rewrite, selection, job.Stopping).ConfigureAwait(false);
            _log.Write(LogLevel.Info, Category, "job.reply", LogField.Of("kind", kind), LogField.Of("model", ModelName), LogField.Of("latencyMs", (long?)_clock.GetElapsedTime(asked).TotalMilliseconds), LogField.Of("inputTokens", (long?)reply.InputTokens),LogField.Of("outputTokens", (long?)reply.OutputTokens),LogField.Of("upstreamFirstByteMs", (long?)reply.ModelFirstByteMs),LogField.Of("upstreamMs", (long?)reply.ModelMs));
            // The reply is fitted first. Its line breaks are then matched to the selection's.
            result = LineEndings.Like(selection, ReplyFit.Fit(reply.Text, selection));
        }
        catch (Exception ex) when (!job.IsStopped)
        {
            // A stop cancels the request on purpose. Reporting that as a failure would
            // replace the user's own "Stopped" with an error they never saw happen.
            var key = ChipWords.KeyFor(ex);
            Failed(kind, key, ex, (long?)_clock.GetElapsedTime(asked).TotalMilliseconds);
            job.Report(RewriteOutcome.Error);
            job.Finish(new ChipState.Failed(key));
            return;
        }
        catch (Exception)
        {
            // Stop() already reported and dismissed the chip; there is nothing left to do.
            return;
        }

        // Results of both Translate and TranslateInto are remembered, so either can later be
        // undone by a double-tap.
        await Deliver(result, selection, at, job, kind, isTranslation).ConfigureAwait(false);
    }

    public static string KindOf(Rewrite rewrite) => rewrite switch
    {
        Rewrite.Correct => "correct",
        Rewrite.Translate => "translate",
        Rewrite.TranslateInto => "translateInto",
        Rewrite.Restyle => "restyle",
        _ => "other"
    };

    public static string OutcomeOf(PasteOutcome outcome) => outcome switch
    {
        PasteOutcome.Pasted => "applied",
        PasteOutcome.Unread => "copied",
        PasteOutcome.NewerCopy => "newerCopy",
        PasteOutcome.Mismatched => "mismatched",
        _ => "notPasted"
    };

    /// <summary>
    /// Why a request was reported as failed, kept apart from the model's reply so the
    /// operational record says what went wrong without copying any text onto disk.
    /// </summary>
    private void Failed(string kind, string words, Exception error, long? latencyMs)
    {
        // Only an HTTP model error carries a status. Every other error logs just its type name,
        // and never any text.
        var (typeName, status) = error is ModelException outcome
            ? outcome.Error switch
            {
                ModelError.Http http => ("Http", (long?)http.Status),
                var other => (other.GetType().Name, null)
            }
            : (error.GetType().Name, null);
        // httpError is filled only for an HttpRequestException, with its error category.
        _log.Write(LogLevel.Warn, Category, "job.failed", LogField.Of("kind", kind), LogField.Of("model", ModelName), LogField.Of("error", typeName), LogField.Of("status", status), LogField.Of("chip", words), LogField.Of("latencyMs", latencyMs), LogField.Of("httpError", error is System.Net.Http.HttpRequestException network ? network.HttpRequestError.ToString() : null));
    }

    /// <summary>
    /// The paste's outcome as the metrics report carries it.
    /// </summary>
    public static RewriteOutcome MetricOf(PasteOutcome outcome) => outcome switch
    {
        PasteOutcome.Pasted => RewriteOutcome.Applied,
        PasteOutcome.NewerCopy => RewriteOutcome.NotPasted,
        PasteOutcome.Mismatched => RewriteOutcome.Mismatched,
        _ => RewriteOutcome.Copied
    };

    private async Task Deliver(string result, string selection, (nint Window, nint ProcessId, string Executable, bool IsOwn, Rect? Anchor) at, RunningJob job, string kind, bool remember)
    {
        // A result must not replace a chip the user has already dismissed.
        if (job.IsStopped)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(result))
        {
            // There is no latency here, because the model call itself succeeded.
            Failed(kind, "EmptyReply", new ModelException(new ModelError.EmptyReply()), null);
            job.Report(RewriteOutcome.Error);
            job.Finish(new ChipState.Failed("EmptyReply"));
            return;
        }

        // Not a delivery failure: the text is already as the user wants it. Calling this
        // one anything but success would show them an error for nothing.
        if (result == selection)
        {
            _log.Write(LogLevel.Info, Category, "job.unchanged", LogField.Of("kind", kind));
            job.Report(RewriteOutcome.Applied);
            job.Finish(new ChipState.Done());
            return;
        }

        var outcome = await InLane(async () =>
        {
            // A stop that got here first leaves the clipboard as it is.
            if (!job.Commit())
            {
                return null;
            }

            // This is recorded after the commit and before the paste. The undo stays available
            // even when the result only reached the clipboard.
            if (remember)
            {
                Remember(result, selection);
            }

            // The field is checked again just before the paste. If focus moved during the model
            // call, nothing is pasted and the result goes to the clipboard.
            var outcome = IsSameField(_foreground.Current(), at)
                ? await _clipboard.PasteOverSelection(result, selection).ConfigureAwait(false)
                : PasteOutcome.NotPasted;

            if (outcome is not (PasteOutcome.Pasted or PasteOutcome.NewerCopy))
            {
                // Unless it was pasted or the user has copied something newer since, the
                // result is put on the clipboard for Ctrl+V.
                await _clipboard.Write(result).ConfigureAwait(false);
            }

            return (PasteOutcome?)outcome;
        }).ConfigureAwait(false);

        // There is no outcome when a stop won the race. Stop already logged and reported that
        // case.
        if (outcome is { } paste)
        {
            _log.Write(LogLevel.Info, Category, "job.paste", LogField.Of("kind", kind), LogField.Of("outcome", OutcomeOf(paste)), LogField.Of("app", LogSafe.FileName(at.Executable)));
            job.Report(MetricOf(paste));
        }

        switch (outcome)
        {
            case null:
                return;
            case PasteOutcome.Pasted:
                job.Finish(new ChipState.Done());
                break;
            case PasteOutcome.NewerCopy:
                // The user's newer copy was kept. The result is on neither the field nor the
                // clipboard, so the chip says it was not pasted.
                job.Finish(new ChipState.Failed("NotPasted"));
                break;
            default:
                job.Finish(new ChipState.Copied());
                break;
        }
    }

    private static bool IsSameField((nint Window, nint ProcessId, string Executable, bool IsOwn, Rect? Anchor) now, (nint Window, nint ProcessId, string Executable, bool IsOwn, Rect? Anchor) at)
    {
        // Only the window handle and process count. A changed file name or position does not make
        // it a different field.
        return !now.IsOwn && now.Window == at.Window && now.ProcessId == at.ProcessId;
    }

    private TimeSpan Now => _clock.GetElapsedTime(_started);

    private string? Reverted(string selection)
    {
        lock (_gate)
        {
            return _reverts.Original(selection, Now);
        }
    }

    private void Remember(string translation, string original)
    {
        lock (_gate)
        {
            _reverts.Record(translation, original, Now);
        }

        ITimer? expiry = null;
        // A one-shot timer. It expires old records, then removes and disposes itself. _expiries
        // keeps each timer referenced until it fires.
        expiry = _clock.CreateTimer(_ =>
        {
                lock (_gate)
                {
                    _reverts.Expire(Now);
                    _expiries.Remove(expiry!);
                }

                expiry!.Dispose();
            },
            null, TranslationReverts.Lifetime, Timeout.InfiniteTimeSpan);
        lock (_gate)
        {
            _expiries.Add(expiry);
        }
    }

    /// <summary>
    /// Runs clipboard work one piece at a time, in the order it asked for the lane.
    /// </summary>
    private async Task<T> InLane<T>(Func<Task<T>> work)
    {
        await _lane.WaitAsync().ConfigureAwait(false);
        try
        {
            return await work().ConfigureAwait(false);
        }
        finally
        {
            // Released in finally, so a piece of work that throws does not block later requests.
            _lane.Release();
        }
    }

    private sealed class RunningJob
    {
        /// <summary>
        /// _state leaves Working exactly once, to either Stopped or Committed. Whichever
        /// CompareExchange wins decides whether the request ends as a stop or as a result.
        /// </summary>
        private const int Working = 0;
        private const int Stopped = 1;
        private const int Committed = 2;

        private readonly CancellationTokenSource _stop = new();
        private readonly Action _stopped;
        private readonly Action<RewriteOutcome> _report;

        private int _state = Working;
        private int _reported;

        public RunningJob(IChip chip, Action stopped, Action<RewriteOutcome> report)
        {
            _stopped = stopped;
            _report = report;
            Chip = chip;
        }

        public IChip Chip { get; }
        public CancellationToken Stopping => _stop.Token;
        public bool IsStopped => Volatile.Read(ref _state) == Stopped;

        public void Stop()
        {
            // After Commit or Finish, a stop does nothing. The paste or chip update already under
            // way goes ahead.
            if (Interlocked.CompareExchange(ref _state, Stopped, Working) != Working)
            {
                return;
            }

            Chip.WithdrawStop();
            // Cancelling makes the pending model call throw. The second catch in RunJob then
            // returns quietly.
            _stop.Cancel();
            Chip.Dismiss();
            _stopped();
            Report(RewriteOutcome.Stopped);
        }

        /// <summary>
        /// Reports the request's outcome exactly once, whichever of a stop and a finish
        /// gets here first.
        /// </summary>
        public void Report(RewriteOutcome outcome)
        {
            if (Interlocked.Exchange(ref _reported, 1) == 0)
            {
                _report(outcome);
            }
        }

        /// <summary>
        /// Claims the request for a paste unless a stop got there first, and takes the
        /// stop off the chip.
        /// </summary>
        public bool Commit()
        {
            if (Interlocked.CompareExchange(ref _state, Committed, Working) != Working)
            {
                return false;
            }

            Chip.WithdrawStop();
            return true;
        }

        public void Finish(ChipState state)
        {
            // Moving Working to Committed here means a stop that comes later is ignored. If
            // already Committed by a paste, the chip is still finished.
            if (Interlocked.CompareExchange(ref _state, Committed, Working) == Stopped)
            {
                // The stop already reported and dismissed the chip: a result arriving late
                // must never bring back a request the user has discarded.
                return;
            }

            Chip.WithdrawStop();
            Chip.Finish(state);
        }
    }
}
