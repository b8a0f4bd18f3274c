using System.Threading.Channels;

namespace Galsaria.Core;

/// <summary>
/// One place that edits the preferences. Settings windows and the client's own actions both mean
/// the same thing: change a value and save it. The changes run one after another, in the order
/// they were asked for.
///
/// A change still runs when the window that asked for it has already closed. The request has been
/// made, and this runs unattended much of the time (RMM, unattended support, IT automation). A
/// failure is logged, and it reaches whoever listens to <see cref="Edited"/>.
/// </summary>
public sealed class PreferencesWriter
{
    private readonly Preferences _preferences;
    private readonly IOperationalLog _log;
    /// <summary>
    /// Each item is either a change, or null paired with a completion source that marks a flush
    /// point. The channel is unbounded, so TryWrite never has to wait for room.
    /// </summary>
    private readonly Channel<(Action<Preferences>?, TaskCompletionSource?)> _work =
        Channel.CreateUnbounded<(Action<Preferences>?, TaskCompletionSource?)>(
            new UnboundedChannelOptions { SingleReader = true });

    public PreferencesWriter(Preferences preferences, IOperationalLog? log = null)
    {
        _preferences = preferences;
        _log = log ?? NullOperationalLog.Instance;
        // One reader for the whole channel: the writes run in the order they were asked, not
        // underneath each other.
        _ = Task.Run(Work);
    }

    /// <summary>
    /// Raised each time a change has been applied, whatever it was: `null` when it succeeded, the
    /// failure when it did not. A listener that throws never takes this down.
    /// </summary>
    public event Action<Exception?>? Edited;

    /// <summary>Queues `change` to run against the preferences after every change already asked for.</summary>
    public void Edit(Action<Preferences> change) => _work.Writer.TryWrite((change, null));

    /// <summary>
    /// Saves the preferences again without changing anything in them. It comes after every change
    /// already asked for, so nothing still waiting to be written is cut off behind it.
    /// </summary>
    public void SaveAgain() => Edit(static preferences => preferences.Save());

    /// <summary>
    /// Returns once every change asked for until now has been applied. Never throws: a failed save
    /// is reported as usual, through the log and <see cref="Edited"/>.
    /// </summary>
    public Task Flush()
    {
        // Continuations run asynchronously, so code awaiting the flush never runs on the worker
        // loop and never holds up the next change.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The marker is queued behind every change already asked for, so its task completes only
        // after those have run.
        _work.Writer.TryWrite((null, done));
        return done.Task;
    }

    private async Task Work()
    {
        // One reader for the whole channel: the writes run in the order they were asked, not
        // underneath each other. Safe without a lock because only this loop ever runs a change.
        await foreach (var (change, done) in _work.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            // A null change is a flush marker. It applies nothing and raises no Edited.
            if (change is null)
            {
                done?.TrySetResult();
                continue;
            }
            Exception? outcome = null;
            try
            {
                change(_preferences);
            }
            catch (Exception ex)
            {
                // The failure is kept and the loop goes on, so one failed change never stops the
                // changes queued after it.
                outcome = ex;
                // A failed save is something an unattended machine has no other way to show.
                // Every change goes through here, so this is the single place the log can tell anyone.
                _log.Write(LogLevel.Warn, "settings", "preferences.failed",
                    [LogField.Of("op", "save"), .. LogSafe.Error(ex)]);
            }
            Report(outcome);
        }
    }

    private void Report(Exception? outcome)
    {
        // Each handler is called on its own so that one which throws cannot stop the rest.
        // Invoking the event directly would end at the first exception. With no listeners, the
        // empty array makes this a no-op.
        foreach (var handler in Edited?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try
            {
                ((Action<Exception?>)handler)(outcome);
            }
            catch (Exception)
            {
                // A listener that failed changes nothing: the change it was told about has already
                // been applied, and the other listeners are still told.
            }
        }
    }
}
