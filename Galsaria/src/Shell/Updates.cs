namespace Galsaria.Shell;

using System.Windows.Threading;
using Galsaria.Core;
using Microsoft.Win32;

/// <summary>
/// Joins the update feed to the running program: a pending update recovered at start, a check on a
/// timer and from the tray, the download staged, and the install from the window or when the user
/// is idle or away. Every call comes on the UI thread.
/// </summary>
internal sealed class Updates
{
    private readonly IUpdateFeed _feed;
    private readonly UpdateFlow<FeedRelease> _flow = new();
    private readonly AppVersion _version;
    private readonly IClientMetrics? _metrics;
    private readonly Func<bool> _isBusy;
    private readonly Func<bool> _hasOpenWindow;
    private readonly Action _quit;
    private UpdateWindow? _window;
    private bool _away;

    public Updates(Dispatcher ui, IUpdateFeed feed, AppVersion version, IClientMetrics? metrics,
        Func<bool> isBusy, Func<bool> hasOpenWindow, Action quit)
    {
        _feed = feed;
        _version = version;
        _metrics = metrics;
        _isBusy = isBusy;
        _hasOpenWindow = hasOpenWindow;
        _quit = quit;
        if (feed.Pending() is { } pending) _flow.Recover(pending);
        if (feed.Polls)
            _ = new DispatcherTimer(UpdateInstallMoment.CheckInterval, DispatcherPriority.Background, (_, _) => Check(UpdateCheckKind.Background), ui);
        _ = new DispatcherTimer(UpdateInstallMoment.TickInterval, DispatcherPriority.Background, (_, _) => Tick(), ui);
        // A locked session is away: nobody is there to lose work to an install.
        SystemEvents.SessionSwitch += (_, e) => ui.BeginInvoke(() =>
            _away = e.Reason is SessionSwitchReason.SessionLock || (_away && e.Reason is not SessionSwitchReason.SessionUnlock));
    }

    /// <summary>Whether the tray may offer a check: not while a manual one already waits, unless an update is staged.</summary>
    public bool CanCheck => _flow.CanCheck;

    /// <summary>The tray's check: the window opens and follows the check to its end.</summary>
    public void CheckNow() => Check(UpdateCheckKind.Manual);

    private async void Check(UpdateCheckKind kind)
    {
        switch (_flow.Ask(kind))
        {
            case UpdateStep.Skip:
                return;
            case UpdateStep.Install:
                Present(new UpdateDialogState.Ready(_flow.Staged!.Version, _flow.Staged.Notes));
                return;
            case UpdateStep.Join:
                // The check already running tells this window how it ends.
                Present(new UpdateDialogState.Checking());
                return;
        }
        if (kind == UpdateCheckKind.Manual) Present(new UpdateDialogState.Checking());
        try
        {
            var found = await _feed.Check();
            Record(UpdaterAction.Check, found is null ? UpdaterOutcome.UpToDate : UpdaterOutcome.Available);
            if (found is null)
            {
                if (_flow.Ended()) Present(new UpdateDialogState.UpToDate(_version.Display));
                return;
            }
            if (_flow.ManualWaits) Present(new UpdateDialogState.Downloading(found.Version));
            var staged = await _feed.Download(found, CancellationToken.None);
            Record(UpdaterAction.Check, UpdaterOutcome.Downloaded);
            if (_flow.Downloaded(staged)) Present(new UpdateDialogState.Ready(staged.Version, staged.Notes));
        }
        catch (Exception)
        {
            Record(UpdaterAction.Check, UpdaterOutcome.Error);
            if (_flow.Ended()) Present(new UpdateDialogState.Failed());
        }
    }

    /// <summary>Each minute: a staged update installs once nothing runs, no window is open, and the user is idle or away.</summary>
    private void Tick()
    {
        if (!_flow.IsUpdateReady) return;
        var input = new NativeMethods.LastInputInfo { Size = 8 };
        UpdateInstallMoment moment = _away || !NativeMethods.GetLastInputInfo(ref input)
            ? new UpdateInstallMoment.Away()
            : new UpdateInstallMoment.Tick(UpdateInstallMoment.IdleDuration(input.Time, unchecked((uint)Environment.TickCount)));
        if (moment.AllowsInstall(_isBusy(), _hasOpenWindow() || _window is not null)) Install();
    }

    /// <summary>Applies the staged update as the program quits, and starts it again after.</summary>
    private void Install()
    {
        try
        {
            _feed.Apply(_flow.Staged!, restart: true);
            Record(UpdaterAction.Install, UpdaterOutcome.Installed);
            _quit();
        }
        catch (Exception)
        {
            Record(UpdaterAction.Install, UpdaterOutcome.Error);
            Present(new UpdateDialogState.Failed());
        }
    }

    private void Present(UpdateDialogState state)
    {
        if (_window is null)
        {
            _window = new UpdateWindow(Install);
            _window.Closed += (_, _) => { _window = null; _flow.Dismissed(); };
        }
        _window.Present(state);
        _window.Show();
        _window.Activate();
    }

    private void Record(UpdaterAction action, UpdaterOutcome outcome) =>
        _metrics?.Record(new ClientMetricEvent.Updater(action, outcome));
}
