namespace Galsaria.Core;


/// <summary>
/// Whether an update is on the way, apart from which asset it is. The stage decides both when a check
/// may run, so one in flight is never joined or started twice, and when an install may begin: the
/// user waiting on "Check for updates" while the query runs earns the dialog when it turns up.
/// Pure, like <see cref="UpdateInstallMoment"/>.
/// </summary>
public sealed class UpdateFlow<TRelease> where TRelease : class {
    public TRelease? Staged { get; private set; }
    public UpdateCheckKind? Running { get; private set; }

    /// <summary>Whether the running check was asked for by name, so its outcome is never swallowed.</summary>
    public bool ManualWaits { get; private set; }

    public bool IsUpdateReady => Staged is not null;

    /// <summary>
    /// Whether a check may be asked for now: always while an update is staged, otherwise only when no
    /// manual request is already waiting.
    /// </summary>
    public bool CanCheck => IsUpdateReady || !ManualWaits;

    /// <summary>
    /// A pending update found outside this flow becomes the staged one. A null one, or one while another
    /// is already staged, is refused.
    /// </summary>
    public bool Recover(TRelease pending) {
        if (pending is null || Staged is not null) return false;
        Staged = pending;
        return true;
    }

    /// <summary>
    /// What a check asks for now. A staged update settles everything here and now: a manual one earns
    /// the prompt, an automatic one is skipped. A check already running is joined by a manual request
    /// and skipped by an automatic one; otherwise a fetch is due.
    /// </summary>
    public UpdateStep Ask(UpdateCheckKind kind) {
        // A staged update settles a check even while another check runs, so no second fetch begins
        // for it.
        if (Staged is not null) return kind == UpdateCheckKind.Manual ? UpdateStep.Install : UpdateStep.Skip;
        if (Running is not null) {
            if (kind == UpdateCheckKind.Background) return UpdateStep.Skip;
            // A manual request joining an automatic check makes that check's outcome one the
            // user hears.
            ManualWaits = true;
            return UpdateStep.Join;
        }
        Running = kind;
        // Starting an automatic check clears any leftover wait, so only this check's kind counts.
        ManualWaits = kind == UpdateCheckKind.Manual;
        return UpdateStep.Check;
    }

    public bool Downloaded(TRelease release) {
        // The download becomes the staged update whatever was staged before, unlike Recover, which
        // refuses.
        Staged = release;
        return End();
    }

    /// <summary>
    /// The running check came back up to date or failed. Reports whether a manual request was waiting,
    /// since that is the only one that may tell the user.
    /// </summary>
    public bool Ended() => End();

    /// <summary>
    /// The user backed out of the prompt, so no manual request waits any longer; the staged update stays.
    /// </summary>
    public void Dismissed() => ManualWaits = false;

    bool End() {
        // Captured before the reset below, which would otherwise lose it.
        var waited = ManualWaits;
        Running = null;
        ManualWaits = false;
        return waited;
    }
}
