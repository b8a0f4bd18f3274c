/*
 * Runs the welcome window. It is a guided tour whose pages are rebuilt from scratch on every move.
 * Gestures, key events and menu callbacks from the listener are passed to a WelcomeDemo, which
 * holds the tour's progress. A DemoCoach turns timing into hints, and a timed show-me playback
 * drives the same paths a user would. Open calls Start (Create, Entered, Render) and then Present.
 * Each move goes through Go, which runs Leave, the demo move, Entered and Render in that order.
 * Delayed callbacks check _epoch and _play so they stay inside the step and playback that
 * scheduled them, and every input path is gated on the window being in the foreground.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Galsaria.Chip;
using Galsaria.Core;
using Galsaria.Input;
using Galsaria.Settings;
using Galsaria.Shell;
using Glyph = Galsaria.Settings.Glyph;

namespace Galsaria.Welcome;

/// <summary>
/// Owns the welcome window's lifecycle and its practice demo.
/// </summary>
internal sealed class WelcomeHost
{
    /// <summary>
    /// Width and Height are the root grid's declared size in window units, and Height is also the
    /// ceiling Fit clamps to. Margin pads the content column on both sides, so ContentWidth works
    /// out to 620 - 2 × 32 = 556.
    /// </summary>
    public const double Width = 620, Height = 600, Margin = 32;
    // The lowest height Fit shrinks the window to.
    const double MinHeight = 240;
    /// <summary>
    /// How long a hint stays on the status line before _hintTimer clears it. Every SetHint with a
    /// hint restarts the full span.
    /// </summary>
    static readonly TimeSpan HintFor = TimeSpan.FromSeconds(5);
    /// <summary>
    /// How long the practice run's chip shows its working state before Run switches it to done and
    /// finishes the demo's run.
    /// </summary>
    static readonly TimeSpan Working = TimeSpan.FromSeconds(0.9);
    /// <summary>
    /// How long the done chip lingers after a run before it is retired.
    /// </summary>
    static readonly TimeSpan DoneHold = TimeSpan.FromMilliseconds(650);
    /// <summary>
    /// The pause between the show-me menu opening and its automatic pick of the first row.
    /// </summary>
    static readonly TimeSpan ShowMePick = TimeSpan.FromSeconds(1.2);
    const double ContentWidth = Width - 2 * Margin;
    // The keyboard drawing's width; it centers in the content column.
    const double DrawingWidth = 360;
    /// <summary>
    /// Icon-font characters for the status line and the show-me button. RenderStatus and Footer
    /// choose among them.
    /// </summary>
    const char Lock = '\uE72E', Info = '\uE946', Lightbulb = '\uEA80', Pointer = '\uE7C9', PlayGlyph = '\uE768';

    readonly Dispatcher _ui;
    readonly Preferences _preferences;
    readonly PreferencesWriter _writer;
    readonly Account _account;
    readonly SignIn _signIn;
    readonly LaunchAtLogin _launch;
    readonly GestureListener _listener;
    readonly LongPress _menus;
    /// <summary>
    /// Clears the hint after HintFor. It is created disabled and only SetHint starts or stops it.
    /// </summary>
    readonly DispatcherTimer _hintTimer;
    /// <summary>
    /// Fires at the coach's next check time. ScheduleCoach recomputes its interval before each
    /// start.
    /// </summary>
    readonly DispatcherTimer _coachTimer;
    /// <summary>
    /// Written when the window's source initializes and zeroed on close. Reads and writes go
    /// through Volatile, and zero means there is no window to listen through.
    /// </summary>
    nint _hwnd;
    /// <summary>
    /// Polls Foreground every 50 ms from source initialization until close. _wasInFront holds the
    /// last answer, so Foreground reacts only to changes.
    /// </summary>
    readonly DispatcherTimer _foregroundTimer;
    bool _wasInFront;
    WelcomeWindow? _window;
    DemoCoach? _coach;
    DemoHint? _hint;
    AccountState? _accountState;
    PracticeText? _practice;
    KeyboardDrawing? _drawing;
    TextBlock? _status, _statusGlyph;
    StackPanel? _dots;
    Button? _showMe, _continue;
    StackPanel? _live;
    /// <summary>
    /// Incremented by every Leave. Delayed callbacks capture it and return early once it has moved
    /// on, so work scheduled on one page cannot touch the next.
    /// </summary>
    int _epoch;
    /// <summary>
    /// True from the start of Run until its Working delay ends. It blocks show-me and selects the
    /// working status line.
    /// </summary>
    bool _isWorking;
    ChipWindow? _runChip;
    /// <summary>
    /// Set when the demo opens a menu and consumed by the first of Picked or Dismissed. While it is
    /// set, StopShowMe will not cancel playback.
    /// </summary>
    RunToken? _menuToken;
    /// <summary>
    /// _opening is true only during _menus.Open, which makes ChoicesFor serve the demo's own rows.
    /// _playing is true during show-me playback, and real gestures and keys are ignored while it
    /// holds.
    /// </summary>
    bool _opening, _playing;
    /// <summary>
    /// Counts show-me runs. Each scheduled moment captures the count, and StopShowMe or a new
    /// PlayShowMe bumps it so the older moments do nothing.
    /// </summary>
    int _play;
    bool _signingIn;
    /// <summary>
    /// Numbers sign-in clicks so that only the most recent attempt clears _signingIn when it ends.
    /// </summary>
    int _signInAttempt;
    /// <summary>
    /// Records that "not now" was chosen; CanContinue treats it like being signed in.
    /// </summary>
    bool _signInLater;
    string? _signInFailure;
    /// <summary>
    /// Finish-screen launch state. _launchOn is the checkbox value and _launchShown the value it
    /// started with. _launchFirst marks the first arrival, and _launchApplied limits ApplyLaunch to
    /// one run. _quitting, set by Quitting, keeps a close during app exit from writing the setting
    /// or marking the welcome seen.
    /// </summary>
    bool _launchOn, _launchShown, _launchFirst, _launchApplied, _quitting;
    string? _launchFailure;
    // Every demo action below no-ops when this window is not the foreground app, so a
    // stray shortcut or UIA invocation against an unfocused welcome changes nothing: no
    // demo progress, menu, run, show-me, skip, continue, or focus.
    readonly HashSet<int> _down = [];
    /// <summary>
    /// Re-read from the current lining at the start of every Render.
    /// </summary>
    WelcomeLook _look = WelcomeLook.Current(Lining.Standard);
    /// <summary>
    /// Replaced by Start with a fresh demo whenever a new window is created.
    /// </summary>
    WelcomeDemo _demo = new();

    public WelcomeHost(Dispatcher ui, Preferences preferences, PreferencesWriter writer, Account account, SignIn signIn, LaunchAtLogin launch, GestureListener listener)
    {
        _ui = ui;
        _preferences = preferences;
        _writer = writer;
        _account = account;
        _signIn = signIn;
        _launch = launch;
        _listener = listener;
        // Seeded from the account when there is one, otherwise null. AccountStatus reads null as
        // signed out.
        _accountState = account?.State;
        // The long-press menu controller. ChoicesFor supplies its rows and the second callback
        // always completes with true. The lining is read live, closing goes through the listener,
        // Picked and Dismissed receive the outcome, and PracticeRect anchors the menu.
        _menus = new(ChoicesFor, () => Task.FromResult(true), () => _preferences.Lining, listener.CloseMenu, Picked, PracticeRect, Dismissed);
        _hintTimer = new(HintFor, DispatcherPriority.Normal, (_, _) => SetHint(null), ui) { IsEnabled = false };
        _coachTimer = new(DispatcherPriority.Normal, ui);
        _coachTimer.Tick += (_, _) => TickCoach();
        // Created disabled; the SourceInitialized handler in Create starts it once a handle
        // exists.
        _foregroundTimer = new(TimeSpan.FromMilliseconds(50), DispatcherPriority.Normal, (_, _) => Foreground(), ui) { IsEnabled = false };
        if (signIn is not null)
            signIn.Failed += failure => _ui.BeginInvoke((Action)(() => { _signInFailure = failure; Refresh(); }));

        // High-contrast and general user-preference changes re-render the page without a
        // transition. Work-area and display changes refit the window. Every handler posts its work
        // to the UI dispatcher rather than running inline.
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "HighContrast")
                _ui.BeginInvoke((Action)(() => Render(false)));
        };
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "WorkArea")
                _ui.BeginInvoke((Action)Fit);
        };
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += (_, _) => _ui.BeginInvoke((Action)Fit);
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (e.Category == Microsoft.Win32.UserPreferenceCategory.General)
                _ui.BeginInvoke((Action)(() => Render(false)));
        };
    }

    public bool IsOpen => _window is not null;
    /// <summary>
    /// Depends only on the handle, not on _window. It is true just when a handle exists and the OS
    /// reports it as the foreground window.
    /// </summary>
    public bool IsListeningNow { get { var hwnd = Volatile.Read(ref _hwnd); return hwnd != 0 && NativeMethods.GetForegroundWindow() == hwnd; } }
    bool IsListening => _window is not null && IsListeningNow;

    Lining Lining => _preferences.Lining;

    /// <summary>Shows the welcome, starting it if it is not already open, and brings it forward.</summary>
    public void Open(bool fromLab = false)
    {
        if (_window is null)
            Start(new WelcomeDemo());
        Present(fromLab);
    }

    public void Quitting() => _quitting = true;
    
    public void Take(AccountState? state)
    {
        _accountState = state;
        // A successful sign-in clears any earlier failure line before the block is redrawn.
        if (state is AccountState.SignedIn)
            _signInFailure = null;
        Refresh();
    }

    public void Heard(Gesture gesture)
    {
        // Foreground also updates the in-front tracking as a side effect. Gestures are dropped
        // while show-me playback is driving the demo itself.
        if (!Foreground() || _playing) return;
        Handle(gesture);
    }

    public void MenuOpened(TriggerSide side, int number)
    {
        // If the welcome is not in front, the listener's menu is closed and the pending long press
        // disarmed, so nothing opens over another app.
        if (!Foreground())
        {
            _menus.Disarm();
            _listener.CloseMenu(number);
            return;
        }
        OpenMenu(side, number, isShowMe: false);
    }
    public void MenuKey(int number, MenuAction action) => _menus.Key(number, action);
    public void Pressed() => _menus.Pressed();

    public void Key(KeyEvent key, uint scanCode, bool extended, double at)
    {
        if (!Foreground() || _playing || !WelcomeScreens.IsDemoStep(_demo.Screen)) return;
        // The drawing follows every press and release on a demo step, even after the step is done.
        // The coach below sees keys only while the step is still open and the demo is idle.
        _drawing?.Press(scanCode, extended, !key.IsUp);
        // _down.Add returns false for a key already held, so auto-repeat presses are not fresh.
        bool fresh = !key.IsUp && _down.Add(key.VirtualKey);
        if (key.IsUp) _down.Remove(key.VirtualKey);
        if (_coach is null || _demo.IsStepDone || _demo.Busy is not null) return;
        // A fresh, non-own press of one of these two keys counts as decisive. If the coach returns
        // no hint for it, the hint still on screen is cleared.
        bool decisive = fresh && !key.IsOwn && key.VirtualKey is 0xA0 or 0xA1;
        var hint = _coach.Handle(key, at);
        if (hint is not null) SetHint(hint);
        else if (decisive && _hint is not null) SetHint(null);
        // The coach's next check time may have moved with this key, so the timer is rescheduled
        // after every key.
        ScheduleCoach();
    }

    public void Interrupt()
    {
        if (!Foreground() || _playing || _coach is null || _demo.IsStepDone || _demo.Busy is not null) return;
        var hint = _coach.Interrupt();
        if (hint is not null) SetHint(hint);
        ScheduleCoach();
    }

    public void Unheard()
    { _down.Clear(); NewCoach(); }

    WelcomeSettings Settings()
    {
        var (primary, secondary) = _preferences.TranslatePair;
        // A snapshot of the preferences handed to demo moves. The final flag records whether an
        // account object exists.
        return new(primary, secondary, _preferences.RewriteMenu.Shown, _preferences.TranslateMenu.Shown, _account is not null);
    }

    void Start(WelcomeDemo demo)
    {
        // The window is created only once per open. Entered runs before Render so the finish
        // screen's launch flags are set before FinishState draws the checkbox.
        _window ??= Create();
        _demo = demo;
        _signInLater = false; _signInFailure = null;
        Entered();
        Render(false);
    }

    void Present(bool fromLab)
    {
        var window = _window!;
        window.Show();
        // Fit returns early until the window is loaded; the Loaded handler then fits it again.
        Fit();
        window.Activate();
    }

    void Go(Action<WelcomeDemo> move)
    {
        // Every move rebuilds the page: stop timers and retire the old step's chip first.
        Leave();
        move(_demo);
        Entered();
        Render(transition: true);
        // The rebuilt page removed whatever held keyboard focus, so focus returns to the window
        // itself.
        if (_window is { } w) { Keyboard.Focus(w); FocusManager.SetFocusedElement(w, w); }
    }

    void Leave()
    {
        // The epoch moves first so any pending After callbacks from the departing step find it
        // stale.
        _epoch++;
        _menus.Close();
        _menus.Disarm();
        _runChip?.Retire(); _runChip = null;
        _isWorking = _playing = false;
        _menuToken = null;
        _hint = null;
        _hintTimer.Stop();
    }

    void Entered()
    {
        NewCoach();
        if (_demo.Screen == WelcomeScreen.Finish)
        {
            // First arrival defaults to on; revisits show the stored state.
            _launchFirst = !_preferences.WelcomeSeen;
            // On the first arrival ReadLaunch is never called, because of the short-circuit. On a
            // revisit where the read fails, it returns Off, so the box starts unchecked.
            _launchOn = _launchFirst || ReadLaunch() != LaunchAtLoginState.Off;
            // Remembers the starting value so ApplyLaunch can skip a write when a revisit leaves
            // it unchanged.
            _launchShown = _launchOn;
            _launchApplied = false;
            _launchFailure = null;
        }
    }

    // Only screens with an expected gesture get coaching.
    void NewCoach()
    {
        _coachTimer.Stop();
        // Screens with no expected side and kind get no coach, so the key, interrupt and tick
        // paths all return early.
        _coach = WelcomeScreens.Expected(_demo.Screen) is var (side, kind) ? new(side, kind) : null;
    }

    void ScheduleCoach()
    {
        _coachTimer.Stop();
        if (_coach?.CheckTime is not { } at) return;
        // CheckTime and Clock are compared in seconds. For example, a check at 12.4 with the clock
        // at 12.1 gives 0.3 s, and a time already past clamps to zero so the tick fires at once.
        _coachTimer.Interval = TimeSpan.FromSeconds(Math.Max(0, at - GestureListener.Clock));
        _coachTimer.Start();
    }

    void TickCoach()
    {
        _coachTimer.Stop();
        // Ticks that arrive after the step finished or while the demo is busy change nothing and
        // schedule nothing further.
        if (_coach is null || _demo.IsStepDone || _demo.Busy is not null) return;
        var hint = _coach.Tick(GestureListener.Clock);
        if (hint is not null) SetHint(hint);
        ScheduleCoach();
    }

    void SetHint(DemoHint? hint)
    {
        _hint = hint;
        _hintTimer.Stop();
        // A hint restarts the clear-out timer with the full HintFor span; a null hint leaves it
        // stopped.
        if (hint is not null) _hintTimer.Start();
        RenderStatus();
    }

    void Handle(Gesture gesture)
    {
        switch (gesture)
        {
            // An arm passes to both the menu controller and the demo, and the demo may answer with
            // a hint.
            case Gesture.Armed:
                _menus.Handle(gesture);
                if (_demo.Handle(gesture) is WelcomeOutcome.Hint hint) SetHint(hint.Value);
                break;
            // Disarming clears only the chip-showing hint; other hints stay until their timer runs
            // out.
            case Gesture.Disarmed:
                _menus.Handle(gesture);
                if (_hint is DemoHint.ChipShowing) SetHint(null);
                break;
            case Gesture.DoubleTap:
                // A double tap cancels any pending long press before the demo decides whether it
                // starts a run or earns a hint. Long presses never reach this switch; they come
                // through MenuOpened.
                _menus.Disarm();
                switch (_demo.Handle(gesture))
                {
                    case WelcomeOutcome.Run run: Run(run.Side, run.Token); break;
                    case WelcomeOutcome.Hint h: SetHint(h.Value); break;
                }
                break;
        }
    }

    void OpenMenu(TriggerSide side, int number, bool isShowMe)
    {
        // Real menu requests are refused during show-me playback, while the playback's own request
        // passes isShowMe to get through.
        if (_window is null || (_playing && !isShowMe)) { _menus.Disarm(); _listener.CloseMenu(number); return; }
        switch (_demo.Handle(new Gesture.LongPress(side)))
        {
            case WelcomeOutcome.OpenMenu open:
                _menuToken = open.Token;
                _hint = null;
                _opening = true;
                // The finally resets _opening even if Open throws, so ChoicesFor cannot stay stuck
                // serving the demo's rows.
                try { _menus.Open(side, number); } finally { _opening = false; }
                break;
            case WelcomeOutcome.Hint hint:
                _menus.Disarm();
                _listener.CloseMenu(number);
                SetHint(hint.Value);
                break;
            default:
                _menus.Disarm();
                _listener.CloseMenu(number);
                break;
        }
        // Every outcome, including a refused menu, refreshes the status line, the dots and the
        // buttons.
        Refresh();
    }

    /// <summary>The menu's rows: the demo's own while it opens, otherwise the step's styles or languages for that side.</summary>
    IReadOnlyList<Rewrite> ChoicesFor(TriggerSide side)
    {
        if (_opening) return _demo.Menu;
        // Outside an open, unfinished, idle demo step with settings loaded, the menu gets no rows.
        if (!WelcomeScreens.IsDemoStep(_demo.Screen) || _demo.IsStepDone || _demo.Busy is not null || _demo.Settings is not { } settings)
            return [];
        // The right side offers the step's restyle choices, and the left side offers its
        // translation languages.
        return side == TriggerSide.Right
            ? [.. settings.Styles.Select(style => new Rewrite.Restyle(style))]
            : [.. settings.Languages.Select(language => new Rewrite.TranslateInto(language))];
    }

    void Picked(Rewrite choice)
    {
        if (_menuToken is not { } token) return;
        // The token is cleared before Pick, so a second callback for the same menu returns at the
        // first line. Clearing _playing ends show-me once its automatic pick lands.
        _menuToken = null;
        _playing = false;
        _demo.Pick(choice, token);
        Refresh();
    }

    void Dismissed()
    {
        if (_menuToken is not { } token) return;
        _menuToken = null;
        _playing = false;
        // The demo decides whether this dismissal deserves the menu-closed hint.
        if (_demo.MenuDismissed(token)) SetHint(new DemoHint.MenuClosed());
        Refresh();
    }

    void Run(TriggerSide side, RunToken token)
    {
        // Captured so the delayed completion does nothing if the step changes during the Working
        // pause; Leave has already retired the chip in that case.
        int epoch = _epoch;
        _hint = null;
        _isWorking = true;
        var chip = _runChip = new ChipWindow();
        // Any side other than left shows the correcting state, and left shows translating. The
        // chip is anchored at the practice sentence.
        chip.Show(side != TriggerSide.Left ? new ChipState.Correcting() : new ChipState.Translating(), PracticeRect(), Lining);
        Refresh();
        After(Working, () =>
        {
            if (epoch != _epoch) return;
            chip.Show(new ChipState.Done(), PracticeRect(), Lining);
            _isWorking = _playing = false;
            _demo.FinishRun(token);
            Refresh();
            // The chip retires after DoneHold. _runChip is cleared only if it still refers to this
            // chip, so a newer run's chip stays tracked.
            After(DoneHold, () => { chip.Retire(); if (_runChip == chip) _runChip = null; });
        });
    }

    bool CanShowMe => WelcomeScreens.IsDemoStep(_demo.Screen) && !_demo.IsStepDone && _demo.Busy is null && !_playing && !_isWorking;

    void PlayShowMe()
    {
        // Show-me also needs the window in front and a screen with an expected gesture, whose side
        // and kind choose the timeline.
        if (!CanShowMe || !IsListening || WelcomeScreens.Expected(_demo.Screen) is not var (side, kind)) return;
        _playing = true;
        _hint = null;
        _menus.Disarm();
        // Each moment is scheduled at its own offset. When it fires it checks the epoch, this
        // playback's number and _playing, so a stop or a page move silences the rest.
        int epoch = _epoch, play = ++_play;
        foreach (var moment in ShowMe.Timeline(side, kind))
            After(TimeSpan.FromSeconds(moment.At), () =>
            {
                if (epoch != _epoch || play != _play || !_playing) return;
                Play(moment, side, epoch, play);
            });
        Refresh();
    }

    void Play(ShowMeMoment moment, TriggerSide side, int epoch, int play)
    {
        if (moment.Key is { } key)
            _drawing?.Press(side == TriggerSide.Left ? (uint)0x2A : 0x36, false, !key.IsUp);
        switch (moment.Gesture)
        {
            case Gesture.LongPress:
                if (!IsListening) { StopShowMe(); return; }
                // A long press goes through the real listener so a real menu opens. The listener's
                // callback, with the menu's number, is posted back to the UI dispatcher.
                _listener.OpenMenu(side, number => _ui.BeginInvoke((Action)(() =>
                {
                    // If the playback or the page moved on, or the window lost the front, the menu
                    // just opened is closed. Playback stops only if this run is still the current
                    // one.
                    if (epoch != _epoch || play != _play || !_playing || !IsListening)
                    {
                        _listener.CloseMenu(number);
                        if (epoch == _epoch && play == _play) StopShowMe();
                        return;
                    }
                    OpenMenu(side, number, isShowMe: true);
                    if (_menuToken is not null)
                        After(ShowMePick, () =>
                        {
                            if (epoch == _epoch && _menuToken is not null)
                                _menus.Key(number, new MenuAction.PickNumber(1));
                        });
                })));
                break;
            case { } gesture:
                // Other gestures go straight to Handle, bypassing the _playing gate in Heard that
                // blocks real input.
                Handle(gesture);
                break;
        }
    }

    void StopShowMe()
    {
        // Refuses while a menu is open or a run is working. Those paths, Picked, Dismissed and
        // Run's completion, clear _playing themselves when they finish.
        if (!_playing || _menuToken is not null || _isWorking) return;
        // Bumping the playback number voids every moment still scheduled.
        _play++;
        _playing = false;
        _menus.Disarm();
        if (_hint is DemoHint.ChipShowing) SetHint(null);
        _drawing?.Release();
        Refresh();
    }

    bool SignedIn => _accountState is AccountState.SignedIn;
    // Not now stands in for signing in.
    bool CanContinue => _demo.CanContinue(SignedIn || _signInLater);

    /// <summary>Starts a sign-in; only the latest attempt clears the waiting state when it ends.</summary>
    async void SignInClicked()
    {
        if (_signIn is null) return;
        // For example, after two quick clicks this attempt is 2. When the first Run ends, 1 ≠ 2
        // and the waiting line stays until the second one ends.
        int attempt = ++_signInAttempt;
        _signingIn = true;
        _signInFailure = null;
        Refresh();
        try { await _signIn.Run(); }
        finally
        {
            if (attempt == _signInAttempt) { _signingIn = false; Refresh(); }
        }
    }

    void NotNow()
    { _signInLater = true; Refresh(); }

    WelcomeAccountStatus AccountStatus()
        => WelcomeAccount.Status(true, _account is null, _accountState ?? new AccountState.SignedOut());

    /// <summary>A single read with no retry: a read failure reads as Off, which the first-arrival default then replaces.</summary>
    LaunchAtLoginState ReadLaunch()
    {
        try { return _launch.State; }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Security.SecurityException) { return LaunchAtLoginState.Off; }
    }

    /// <summary>Applies the chosen launch setting once, the first time the finish screen leaves (Continue, or closing the window). True when nothing failed.</summary>
    bool ApplyLaunch()
    {
        // Nothing needs applying off the finish screen, after an earlier apply, or while the app
        // is quitting; each of these reports success.
        if (_demo.Screen != WelcomeScreen.Finish || _launchApplied || _quitting) return true;
        // Marked applied before writing, so a failed write is not retried. The first close is
        // cancelled to show the failure, and the next close goes through.
        _launchApplied = true;
        // A revisit that leaves the box as it started writes nothing. A first arrival always
        // writes, even when the box stays on its default.
        if (!_launchFirst && _launchOn == _launchShown) return true;
        try { _launch.Set(_launchOn); return true; }
        catch (Exception ex) when (ex is ArgumentException or System.IO.IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            _launchFailure = SettingsWords.Get(_launchOn ? "StartupAddFailed" : "StartupRemoveFailed");
            Render(false);
            return false;
        }
    }

    WelcomeWindow Create()
    {
        var window = new WelcomeWindow { Title = WelcomeWords.Get("WindowTitle") };
        AutomationProperties.SetName(window.PageScroller, WelcomeWords.Get("WindowTitle"));
        window.RootGrid.Width = Width;
        window.RootGrid.Height = Height;
        window.SourceInitialized += (_, _) =>
        {
            // The handle exists only from this point, so foreground polling starts here rather
            // than at construction.
            Volatile.Write(ref _hwnd, new WindowInteropHelper(window).Handle);
            _foregroundTimer.Start();
        };
        // Once loaded, the caption can be coloured through the handle and Fit can read real layout
        // heights.
        window.Loaded += (_, _) => { Caption(); Fit(); };
        window.DpiChanged += (_, _) => _ui.BeginInvoke((Action)Fit);
        window.Activated += (_, _) => Foreground();
        // Losing activation closes any menu and stops show-me, then updates the in-front tracking.
        window.Deactivated += (_, _) => { _menus.Close(); StopShowMe(); Foreground(); };
        // A failed launch-at-login write cancels this close so the failure message on the finish
        // screen can be seen.
        window.Closing += (_, e) => { if (!ApplyLaunch()) e.Cancel = true; };
        window.Closed += (_, _) =>
        {
            // Clears every per-window field so the next Open builds a new window and starts a
            // fresh demo. The welcome is marked seen unless the app is quitting.
            _foregroundTimer.Stop();
            Leave();
            Volatile.Write(ref _hwnd, 0); 
            _wasInFront = false;
            _down.Clear();
            _window = null; 
            _drawing = null; 
            _coach = null;
            if (!_quitting) _writer.Edit(p => p.WelcomeSeen = true);
        };
        return window;
    }

    /// <summary>Tracks whether the welcome window is in front, resetting input, coaching and any show-me when it leaves.</summary>
    bool Foreground()
    {
        if (_window is null) return false;
        bool inFront = IsListening;
        // Acts only on a change between in front and not. A return to the front starts a fresh
        // coach.
        if (inFront == _wasInFront) return inFront;
        _wasInFront = inFront;
        if (inFront)
            NewCoach();
        else
        {
            // Leaving the front releases drawn and held keys, stops coaching, closes menus, stops
            // show-me, and drops a chip-showing hint without restarting its timer.
            _drawing?.Release(); _down.Clear();
            _coachTimer.Stop();
            _menus.Close(); StopShowMe(); _menus.Disarm();
            if (_hint is DemoHint.ChipShowing) { _hint = null; _hintTimer.Stop(); }
        }
        RenderStatus();
        return inFront;
    }

    /// <summary>Fits the window's height to its screen's area, between the floor and the declared height, and keeps the window on that screen.</summary>
    void Fit()
    {
        nint hwnd = Volatile.Read(ref _hwnd);
        if (_window is not { IsLoaded: true, } window || hwnd == 0) return;
        var (area, dpi) = Galsaria.Chip.Anchor.ScreenOf(hwnd);
        // Dividing by dpi converts the screen's work area into window units. For example, with a
        // work height of 1040 at dpi 1.5 (693.3) and 32 units of window chrome, the height is
        // floor(661.3) = 661, which is clamped to 600.
        double top = area.Y / dpi;
        double work = area.Height / dpi;
        double chrome = window.ActualHeight - window.RootGrid.ActualHeight;
        double height = Math.Clamp(Math.Floor(work - chrome), MinHeight, Height);
        if (window.RootGrid.Height != height)
        {
            window.RootGrid.Height = height;
            // Layout is forced so ActualHeight reflects the new height before the position check
            // below.
            window.UpdateLayout();
        }
        // The window moves only if it spills outside the work area. It is then centred vertically,
        // or top-aligned when taller than the area.
        if (window.Top < top || window.Top + window.ActualHeight > top + work)
            window.Top = top + Math.Max(0, (work - window.ActualHeight) / 2);
    }

    void After(TimeSpan delay, Action action)
    {
        // Each call gets its own timer, which stops itself before running the action so the action
        // runs exactly once.
        var timer = new DispatcherTimer(DispatcherPriority.Normal, _ui) { Interval = delay };
        timer.Tick += (_, _) => { timer.Stop(); action(); };
        timer.Start();
    }

    /// <summary>The practice sentence's screen rectangle, the menu's anchor; the window's corner while the sentence is not laid out.</summary>
    Galsaria.Core.Rect PracticeRect()
    {
        // The sentence must be loaded and connected to a presentation source, because
        // PointToScreen needs both.
        if (_practice is not { } practice || !practice.IsLoaded || PresentationSource.FromVisual(practice) is null)
            return _window is { } window ? new(window.Left, window.Top, 0, 0) : new(0, 0, 0, 0);
        var origin = practice.PointToScreen(new System.Windows.Point(0, 0));
        var corner = practice.PointToScreen(new System.Windows.Point(practice.ActualWidth, practice.ActualHeight));
        return new(origin.X, origin.Y, corner.X - origin.X, corner.Y - origin.Y);
    }

    /// <summary>Whether the system's high-contrast mode is on.</summary>
    static bool IsContrast => SystemParameters.HighContrast;

    void Render(bool transition)
    {
        var window = _window;
        if (window is null) return;
        _look = WelcomeLook.Current(Lining);
        var screen = _demo.Screen;
        AutomationProperties.SetItemStatus(window, ScreenName(screen));
        // Resource references rather than values, so theme and contrast changes follow without
        // another render.
        window.RootGrid.SetResourceReference(Panel.BackgroundProperty, IsContrast ? SystemColors.WindowBrushKey : "SolidBackgroundFillColorBaseBrush");
        window.Footer.SetResourceReference(Border.BorderBrushProperty, IsContrast ? SystemColors.WindowTextBrushKey : "CardStrokeColorDefaultBrush");
        // The old page is captured before it is cleared. Only animated transitions capture it.
        var old = transition && _look.Animates ? Snapshot(window.Page) : null;
        window.Page.Children.Clear();
        // References into the old page are dropped so nothing updates detached elements. Each
        // screen builder sets again only the ones it uses.
        _practice = null; _drawing = null; _status = null; _statusGlyph = null; _dots = null; _live = null;
        var grid = new Grid();
        bool marked = screen is WelcomeScreen.Welcome or WelcomeScreen.Finish;
        FrameworkElement? thread = null;
        if (marked)
        {
            var (sparkle, hem) = ClothHeader.Build(_look, screen == WelcomeScreen.Finish);
            grid.Children.Add(sparkle);
            thread = hem;
        }
        // The welcome and finish screens drop the content to 178 to clear the header, and other
        // screens start at 24.
        var content = new StackPanel { Margin = new(Margin, marked ? 178 : 24, Margin, 0) };
        switch (screen)
        {
            case WelcomeScreen.Welcome: FirstScreen(content); break;
            case WelcomeScreen.SignIn: SignInScreen(content); break;
            case WelcomeScreen.Finish: FinishScreen(content); break;
            default: StepScreen(content); break;
        }
        grid.Children.Add(content);
        // The hem goes in after the content so it draws above it.
        if (thread is not null) grid.Children.Add(thread);
        window.Page.Children.Add(grid);
        window.PageScroller.ScrollToTop();
        if (old is not null)
        {
            // The snapshot sits on top and fades out over 200 ms. A separate timer removes it at
            // 220 ms, after the fade. Meanwhile the new content slides in 16 units from the right
            // and fades in.
            window.Page.Children.Add(old);
            old.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200)));
            var gone = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
            gone.Tick += (_, _) => { gone.Stop(); window.Page.Children.Remove(old); };
            gone.Start();
            var shift = new TranslateTransform(16, 0);
            content.RenderTransform = shift;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            shift.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
            content.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
        }
        // Footer must run before Refresh, which enables or disables the _showMe and _continue
        // buttons it creates.
        Footer(window);
        Caption();
        Refresh();
    }

    void Refresh()
    {
        if (_window is null) return;
        if (_practice is not null) _practice.Show(_demo.Text, _demo.TextLanguage);
        RenderStatus();
        RenderDots();
        if (_showMe is not null) _showMe.IsEnabled = CanShowMe;
        if (_continue is not null)
        {
            _continue.IsEnabled = CanContinue;
            // A disabled Continue carries help text for the current screen, keyed by its lowered
            // name, saying what is still needed.
            AutomationProperties.SetHelpText(_continue, CanContinue ? "" : WelcomeWords.Get("ContinueHint_" + ScreenName(_demo.Screen)));
        }
        if (_live is not null)
        {
            // Clearing drops a focused button; name it before the clear and focus its successor afterwards.
            var focused = _live.IsKeyboardFocusWithin ? Keyboard.FocusedElement as DependencyObject : null;
            string? focusedId = focused is not null ? AutomationProperties.GetAutomationId(focused) : null;
            _live.Children.Clear();
            if (_demo.Screen == WelcomeScreen.SignIn) SignInState(_live);
            else if (_demo.Screen == WelcomeScreen.Finish) FinishState(_live);
            if (focusedId is not null)
            {
                string id = focusedId;
                var live = _live;
                int epoch = _epoch;
                // Posted at Loaded priority so the new children exist and are laid out. A later
                // page or a replaced block cancels it.
                _ui.BeginInvoke(DispatcherPriority.Loaded, (Action)(() =>
                {
                    if (epoch != _epoch || live != _live) return;
                    if (Find(live, id) is UIElement element && element.IsEnabled && element.Focusable)
                        element.Focus();
                    else if (_continue is { IsEnabled: true })
                        _continue.Focus();
                }));
            }
        }
    }

    static DependencyObject? Find(DependencyObject root, string automationId)
    {
        // Depth-first search through the logical tree, returning the first element whose
        // automation id matches.
        if (AutomationProperties.GetAutomationId(root) == automationId) return root;
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            if (Find(child, automationId) is { } found) return found;
        return null;
    }

    static string ScreenName(WelcomeScreen screen)
        => char.ToLowerInvariant(screen.ToString()[0]) + screen.ToString()[1..];

    // WELCOME ---------------------------------------------------------------

    void FirstScreen(StackPanel content)
    {
        content.Children.Add(Title(WelcomeWords.Get("WelcomeTitle")));
        content.Children.Add(Prose(WelcomeWords.Get("WelcomeBody"), false, 16));

        var table = new Grid { Margin = new(0, 16, 0, 0) };
        table.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        table.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        string right = WelcomeWords.Get("KeyRight"), left = WelcomeWords.Get("KeyLeft");
        // Two rows per key. Each row has a visible text key and a separate spoken line.
        var rows = new[] { (right, "RowCorrect", "RowCorrectSpoken"), (right, "RowRestyle", "RowRestyleSpoken"), (left, "RowTranslate", "RowTranslateSpoken"), (left, "RowTranslateInto", "RowTranslateIntoSpoken") };
        for (int i = 0; i < rows.Length; i++)
        {
            var (keyName, textKey, spokenKey) = rows[i];
            table.RowDefinitions.Add(new() { Height = GridLength.Auto });
            // Each row speaks its key and action as one line.
            var row = new SpokenRow(WelcomeWords.Get(spokenKey)) { Margin = new(0, i == 0 ? 0 : 12, 0, 0) };
            // The shared "Keycap" group, together with the shared-size scope on the table, gives
            // every row's keycap column the same width.
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto, SharedSizeGroup = "Keycap" });
            row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            var keycap = KeyCap(keyName);
            row.Children.Add(keycap);
            var text = Prose(WelcomeWords.Get(textKey), false);
            text.VerticalAlignment = VerticalAlignment.Center;
            text.Margin = new(12, 0, 0, 0);
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            Grid.SetRow(row, i);
            Grid.SetColumnSpan(row, 2);
            table.Children.Add(row);
        }
        Grid.SetIsSharedSizeScope(table, true);
        content.Children.Add(table);
        content.Children.Add(Prose(WelcomeWords.Get("WelcomeNote"), true, 16));
    }

    // STEP ------------------------------------------------------------------

    void StepScreen(StackPanel content)
    {
        // Render sends every screen other than welcome, sign-in and finish here. This reads the
        // side and kind expected on that screen.
        var (side, kind) = WelcomeScreens.Expected(_demo.Screen)!.Value;
        var header = new Grid();
        header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var caption = Caption(WelcomeWords.Format("StepCount", WelcomeScreens.Step(_demo.Screen)!.Value));
        AutomationProperties.SetAutomationId(caption, "WelcomeStepCount");
        header.Children.Add(caption);
        // Left empty here; RenderDots fills it on each refresh.
        _dots = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(_dots, 1);
        header.Children.Add(_dots);
        content.Children.Add(header);

        content.Children.Add(Title(WelcomeWords.Get("Title_" + ScreenName(_demo.Screen)), 8));
        content.Children.Add(Prose(StepLine(), true, 8));

        _practice = new(IsContrast) { Margin = new(0, 12, 0, 0) };
        content.Children.Add(_practice);

        var spoken = new KeyboardWords(WelcomeWords.Get("Keyboard"), WelcomeWords.Format("KeyboardMarked", WelcomeWords.Get("KeyLeft")), WelcomeWords.Format("KeyboardMarked", WelcomeWords.Get("KeyRight")));
        // The expected side is marked on the drawing only while the step is unfinished.
        _drawing = new(_look.Keyboard, spoken, _demo.IsStepDone ? null : side, DrawingWidth) { Margin = new(0, 12, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        content.Children.Add(_drawing);

        var instruction = new Glyph { Text = WelcomeWords.Format(kind == DemoKind.DoubleTap ? "Caption_doubleTap" : "Caption_hold", WelcomeWords.Get(side == TriggerSide.Left ? "KeyLeft" : "KeyRight")), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new(0, 6, 0, 0) };
        instruction.SetResourceReference(FrameworkElement.StyleProperty, "CaptionTextBlockStyle");
        Secondary(instruction);
        content.Children.Add(instruction);

        // The status line's glyph and text start empty; RenderStatus fills both and announces
        // changes.
        var line = new Grid { Margin = new(0, 12, 0, 0), MinHeight = 40 };
        line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        _statusGlyph = Parts.Icon(Info);
        _statusGlyph.VerticalAlignment = VerticalAlignment.Top;
        _statusGlyph.Margin = new(0, 2, 8, 0);
        line.Children.Add(_statusGlyph);
        _status = new() { TextWrapping = TextWrapping.Wrap };
        _status.SetResourceReference(FrameworkElement.StyleProperty, "BodyTextBlockStyle");
        Parts.Primary(_status);
        AutomationProperties.SetAutomationId(_status, "WelcomeStatus");
        // A polite live region, so screen readers voice new status text without interrupting.
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        Grid.SetColumn(_status, 1);
        line.Children.Add(_status);
        content.Children.Add(line);
    }

    string StepLine()
    {
        switch (_demo.Screen)
        {
            case WelcomeScreen.Restyle:
                // The menu size is clamped to 1..9. An empty menu reads as 1 and picks the
                // singular wording, and twelve rows read as 9.
                int n = Math.Max(1, Math.Min(_demo.Menu.Count, 9));
                return n == 1 ? WelcomeWords.Get("Line_restyle_one") : WelcomeWords.Format("Line_restyle", n);
            case WelcomeScreen.Translate:
                if (_demo.Settings is not { } settings || _demo.TranslateTarget is not { } target) return "";
                // The wording names both languages when the target is the secondary one, and
                // otherwise only the target.
                return target == settings.Secondary ? WelcomeWords.Format("Line_translateSecondary", InlineName(settings.Primary), InlineName(target)) : WelcomeWords.Format("Line_translatePrimary", InlineName(target));
            default:
                return WelcomeWords.Get("Line_" + ScreenName(_demo.Screen));
        }
    }

    // SIGN IN ----------------------------------------------------------------

    void SignInScreen(StackPanel content)
    {
        var mark = Parts.Icon(Parts.Contact, Margin);
        mark.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        if (!IsContrast) mark.Foreground = new SolidColorBrush(_look.Accent);
        content.Children.Add(mark);
        content.Children.Add(Title(WelcomeWords.Get("SignInTitle"), 16));
        content.Children.Add(Prose(WelcomeWords.Get("SignInWhy"), false, 16));
        // The part of the page that Refresh clears and refills through SignInState.
        _live = new StackPanel { Margin = new(0, 16, 0, 0) };
        content.Children.Add(_live);
        content.Children.Add(Prose(WelcomeWords.Get("WaitlistNote"), true, 16));
    }

    /// <summary>The dynamic block: a signed-in row, or the sign-in actions with their wait or failure line beneath.</summary>
    void SignInState(StackPanel block)
    {
        if (_accountState is AccountState.SignedIn signedIn)
        {
            string email = signedIn.Email is null ? WelcomeWords.Get("SignedInUnknown") : WelcomeWords.Format("SignedInAs", signedIn.Email);
            var text = new TextBlock { Text = email, TextWrapping = TextWrapping.Wrap };
            text.SetResourceReference(FrameworkElement.StyleProperty, "BodyStrongTextBlockStyle");
            Parts.Primary(text);
            AutomationProperties.SetAutomationId(text, "SignedInAs");
            block.Children.Add(Parts.WarningLine(text, new()));
            // Replaces the warning line's glyph with the completed mark in the success tone.
            Mark(block.Children[^1], Parts.Completed, "SystemFillColorSuccessBrush");
            return;
        }
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var signIn = Button("SignIn", WelcomeWords.Get("SignIn"));
        signIn.Click += (_, _) => SignInClicked();
        actions.Children.Add(signIn);
        var later = Button("NotNow", WelcomeWords.Get("NotNow"));
        later.Margin = new(8, 0, 0, 0);
        // Disabled once chosen, while sign-in stays available.
        later.IsEnabled = !_signInLater;
        later.Click += (_, _) => NotNow();
        actions.Children.Add(later);
        // Shown only while an attempt is in flight: an indeterminate bar and a waiting line beside
        // the buttons.
        if (_signingIn)
        {
            var bar = new ProgressBar { IsIndeterminate = true, Width = 80, VerticalAlignment = VerticalAlignment.Center, Margin = new(16, 0, 8, 0) };
            AutomationProperties.SetAutomationId(bar, "SignInProgress");
            AutomationProperties.SetName(bar, WelcomeWords.Get("Waiting"));
            actions.Children.Add(bar);
            var wait = Prose(WelcomeWords.Get("Waiting"), true);
            wait.VerticalAlignment = VerticalAlignment.Center;
            actions.Children.Add(wait);
        }
        block.Children.Add(actions);
        if (_signInFailure is { } failure)
        {
            var alert = Prose(failure, false);
            AutomationProperties.SetAutomationId(alert, "SignInFailure");
            // An assertive live region, so a failure is voiced at once.
            AutomationProperties.SetLiveSetting(alert, AutomationLiveSetting.Assertive);
            block.Children.Add(Parts.WarningLine(alert, new(0, 12, 0, 0)));
        }
    }

    // FINISH ------------------------------------------------------------------

    void FinishScreen(StackPanel content)
    {
        content.Children.Add(Title(WelcomeWords.Get("FinishTitle")));
        content.Children.Add(Prose(WelcomeWords.Get("FinishBody"), true, 8));
        _live = new StackPanel { Margin = new(0, 12, 0, 0) };
        content.Children.Add(_live);

        // The reminder line carries the real tray mark between its two runs; the whole line has its own spoken name.
        string[] parts = WelcomeWords.Get("TrayLine").Split("{0}");
        // Inline content replaces the placeholder text. For example, a line with "{0}" in the
        // middle becomes a run, the tray icon and a run. A line without the placeholder keeps only
        // its text.
        var line = Prose("", false, 12);
        line.Inlines.Clear();
        line.Inlines.Add(new Run(parts[0]));
        if (parts.Length > 1)
        {
            var tray = new System.Windows.Shapes.Path { Data = TrayGlyph.Shape, Width = 16, Height = 16, Stretch = Stretch.Uniform };
            tray.SetResourceReference(Shape.FillProperty, IsContrast ? SystemColors.WindowTextBrushKey : "TextFillColorPrimaryBrush");
            line.Inlines.Add(new InlineUIContainer(tray) { BaselineAlignment = BaselineAlignment.Center });
            line.Inlines.Add(new Run(parts[1]));
        }
        line.SetValue(AutomationProperties.NameProperty, WelcomeWords.Get("TrayLineSpoken"));
        content.Children.Add(line);
    }

    /// <summary>The finish screen's dynamic block: the current account state and the launch-at-login toggle, whose choice is applied when the finish screen is left.</summary>
    void FinishState(StackPanel block)
    {
        var detail = new StackPanel();
        var status = AccountStatus();
        // The status name with its first letter lowered. It picks both resource keys and the item
        // status reported to automation.
        string id = ScreenName(WelcomeScreen.Welcome) == "welcome" ? LowerCamel(status.ToString()) : "";
        var item = new Grid();
        item.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        item.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        var mark = Parts.Icon(Parts.Contact, 20);
        mark.VerticalAlignment = VerticalAlignment.Top;
        mark.Margin = new(0, 0, 12, 0);
        item.Children.Add(mark);
        var texts = new StackPanel();
        var name = new TextBlock { Text = WelcomeWords.Get("AccountTitle_" + id), TextWrapping = TextWrapping.Wrap };
        name.SetResourceReference(FrameworkElement.StyleProperty, "BodyStrongTextBlockStyle");
        Parts.Primary(name);
        AutomationProperties.SetAutomationId(name, "AccountStatus");
        AutomationProperties.SetItemStatus(name, id);
        texts.Children.Add(name);
        texts.Children.Add(Prose(WelcomeWords.Get("AccountDetail_" + id), true, 2));
        Grid.SetColumn(texts, 1);
        item.Children.Add(texts);
        detail.Children.Add(item);
        var rule = new System.Windows.Controls.Border { Height = 1, Margin = new(0, 12, 0, 12) };
        rule.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, IsContrast ? SystemColors.WindowTextBrushKey : "CardStrokeColorDefaultBrush");
        detail.Children.Add(rule);
        var check = new CheckBox { Content = WelcomeWords.Get("LaunchAtLogin"), IsChecked = _launchOn };
        AutomationProperties.SetAutomationId(check, "LaunchAtLogin");
        AutomationProperties.SetName(check, WelcomeWords.Get("LaunchAtLogin"));
        AutomationProperties.SetHelpText(check, WelcomeWords.Get("LaunchAtLoginBody"));
        // The checkbox only records the choice; ApplyLaunch writes it when the finish screen is
        // left.
        check.Checked += (_, _) => _launchOn = true;
        check.Unchecked += (_, _) => _launchOn = false;
        detail.Children.Add(check);
        var note = Prose(WelcomeWords.Get("LaunchAtLoginBody"), true, 2);
        note.Margin = new(28, 2, 0, 0);
        detail.Children.Add(note);
        if (_launchFailure is { } failure)
        {
            var alert = Prose(failure, false);
            AutomationProperties.SetLiveSetting(alert, AutomationLiveSetting.Assertive);
            // Indented by 28 so the failure sits under the checkbox's label rather than its box.
            detail.Children.Add(Parts.WarningLine(alert, new(28, 6, 0, 0)));
        }
        block.Children.Add(Parts.Card(detail));
    }

    /// <summary>Resource keys and automation item statuses are camelCase; only the first letter is ever lowered.</summary>
    static string LowerCamel(string name) => char.ToLowerInvariant(name[0]) + name[1..];

    // COMMON ----------------------------------------------------------------

    void Footer(WelcomeWindow window)
    {
        // Columns: show-me at 0, a stretching spacer at 1, skip at 2 and continue at 3.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var screen = _demo.Screen;
        _showMe = null;
        if (WelcomeScreens.IsDemoStep(screen))
        {
            _showMe = Button("ShowMe", WelcomeWords.Get("ShowMe"));
            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var glyph = Parts.Icon(PlayGlyph, 12);
            glyph.Margin = new(0, 0, 8, 0);
            // Cleared so the play glyph takes the button's own foreground in every state.
            glyph.ClearValue(TextBlock.ForegroundProperty);
            content.Children.Add(glyph);
            content.Children.Add(new Glyph { Text = WelcomeWords.Get("ShowMe"), VerticalAlignment = VerticalAlignment.Center });
            _showMe.Content = content;
            AutomationProperties.SetHelpText(_showMe, WelcomeWords.Get("ShowMeHelp"));
            _showMe.Click += (_, _) => PlayShowMe();
            grid.Children.Add(_showMe);
        }
        // Skipping is offered on the welcome and demo steps only; the demo's Skip decides where it
        // lands.
        if (screen == WelcomeScreen.Welcome || WelcomeScreens.IsDemoStep(screen))
        {
            var skip = Button("SkipTour", WelcomeWords.Get("SkipTour"));
            skip.Margin = new(0, 0, 8, 0);
            skip.Click += (_, _) => Go(demo => demo.Skip(Settings()));
            Grid.SetColumn(skip, 2);
            grid.Children.Add(skip);
        }
        _continue = Button("Continue", WelcomeWords.Get(screen == WelcomeScreen.Finish ? "Finish" : "Continue"));
        // IsDefault lets Enter activate Continue wherever focus sits inside the window.
        _continue.IsDefault = true;
        _continue.MinWidth = 96;
        _continue.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
        if (!IsContrast) Lined(_continue);
        _continue.Click += (_, _) =>
        {
            // On the finish screen the button closes the window, and the Closing handler runs
            // ApplyLaunch.
            if (_demo.Screen == WelcomeScreen.Finish) { _window?.Close(); return; }
            Go(demo => demo.Next(Settings()));
        };
        Grid.SetColumn(_continue, 3);
        grid.Children.Add(_continue);

        window.Footer.Child = grid;
    }

    /// <summary>Gives the Continue button the look's accent: the fill with its hover and pressed shades,
    /// and the accent ink. The resources travel on the button, overriding the theme's copies of the keys.</summary>
    void Lined(Button button)
    {
        var accent = _look.Accent;
        var ink = WelcomeLook.Frozen(_look.AccentInk);
        var fill = WelcomeLook.Frozen(accent);
        // Hover and pressed shades are the accent at 90% and 80% alpha. All brushes are frozen
        // before they are shared.
        var hover = WelcomeLook.Frozen(WelcomeLook.WithAlpha(accent, 0.9));
        var press = WelcomeLook.Frozen(WelcomeLook.WithAlpha(accent, 0.8));
        foreach (var (key, brush) in new[] { ("AccentButtonBackground", (Brush)fill), ("AccentButtonBackgroundPointerOver", hover), ("AccentButtonBackgroundPressed", press), ("AccentButtonForeground", ink), ("AccentButtonForegroundPointerOver", ink), ("AccentButtonForegroundPressed", ink), ("AccentButtonBorderBrush", fill), ("AccentButtonBorderBrushPointerOver", hover), ("AccentButtonBorderBrushPressed", press) })
            button.Resources[key] = brush;
    }

    void Caption()
    {
        if (_window is not { } window) return;
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == 0) return;
        // 0xFFFFFFFF is Win32's DWMWA_COLOR_DEFAULT, kept for high contrast and when the
        // background is not a solid color.
        uint caption = uint.MaxValue;
        if (!IsContrast)
        {
            var background = _demo.Screen is WelcomeScreen.Welcome or WelcomeScreen.Finish
                ? (Color?)_look.Cloth
                : (window.RootGrid.Background as SolidColorBrush)?.Color;
            if (background is { } color)
                caption = (uint)color.R | ((uint)color.G << 8) | ((uint)color.B << 16);
        }
        // 35 is DWMWA_CAPTION_COLOR.
        NativeMethods.DwmSetWindowAttribute(hwnd, 35, ref caption, sizeof(uint));
    }

    void RenderStatus()
    {
        if (_status is null || _statusGlyph is null) return;
        if (WelcomeScreens.Expected(_demo.Screen) is not var (side, kind)) return;
        // WelcomeLine ranks running, done, not-listening, hint and tip states. This switch maps
        // its answer to text, item status, glyph and tone.
        var line = WelcomeLine.Kind(_isWorking, _demo, IsListening, _hint);
        string spoken = side == TriggerSide.Left ? "left" : "right";
        (string text, string item, char glyph, string tone) = line switch
        {
            WelcomeLineKind.Working => (WelcomeWords.Get("Status_working"), "working", Lock, "TextFillColorSecondaryBrush"),
            WelcomeLineKind.Done => (DoneLine(), "done", Parts.Completed, "SystemFillColorSuccessBrush"),
            WelcomeLineKind.MenuEmpty => (WelcomeWords.Get("Hint_menuEmpty_" + spoken), "menuEmpty", Info, "TextFillColorSecondaryBrush"),
            WelcomeLineKind.NotListening => (WelcomeWords.Get("Status_notListening"), "notListening", Pointer, "SystemFillColorCautionBrush"),
            WelcomeLineKind.Hint when _hint is { } hint => (WelcomeWords.Get(hint is DemoHint.WrongSide or DemoHint.MenuEmpty ? $"Hint_{hint.Name}_{spoken}" : $"Hint_{hint.Name}"), hint.Name, Parts.Warning, "SystemFillColorCautionBrush"),
            _ => (WelcomeWords.Get(kind == DemoKind.DoubleTap ? "Tip_doubleTap" : "Tip_hold"), "tip", Lightbulb, "TextFillColorSecondaryBrush"),
        };
        // Announced only when the line changes, so repeated renders don't flood the reader.
        bool changed = _status.Text != text;
        _status.Text = text;
        AutomationProperties.SetItemStatus(_status, item);
        _statusGlyph.Text = glyph.ToString();
        _statusGlyph.SetResourceReference(TextBlock.ForegroundProperty, IsContrast ? SystemColors.WindowTextBrushKey : tone);
        if (changed) Parts.Announce(_status);
        // A finished step clears the drawing's highlighted key.
        if (_demo.IsStepDone)
            _drawing?.Unmark();
    }

    /// <summary>The confirmation line for the finished step.</summary>
    string DoneLine() => _demo.Screen switch
    {
        WelcomeScreen.Correct => WelcomeWords.Get("Done_correct"),
        WelcomeScreen.Restyle => WelcomeWords.Format("Done_restyle", _demo.PickedStyle is { } style ? Galsaria.Chip.Words.Get(style.ToString()) : ""),
        WelcomeScreen.Translate => WelcomeWords.Get("Done_translate"),
        _ => _demo.PickWasAlreadyIn ? WelcomeWords.Format("Done_alreadyIn", InlineName(_demo.PickedLanguage)) : WelcomeWords.Format("Done_translateInto", InlineName(_demo.PickedLanguage)),
    };

    void RenderDots()
    {
        if (_dots is null || WelcomeScreens.Step(_demo.Screen) is not { } step) return;
        _dots.Children.Clear();
        var accent = IsContrast ? SystemColors.HighlightBrush : WelcomeLook.Frozen(_look.Accent);
        // For example, at step 2 before it is done, dot 1 is filled and dot 2 is ringed in the
        // accent but unfilled. When the step is done, dot 2 fills too.
        for (int i = 1; i <= 4; i++)
        {
            var dot = new Ellipse { Width = 8, Height = 8, Margin = new(6, 0, 0, 0) };
            // Done fills the current dot as well; earlier steps have been passed.
            if (i < step || (i == step && _demo.IsStepDone))
                dot.Fill = accent;
            else
                dot.SetResourceReference(Shape.FillProperty, IsContrast ? SystemColors.WindowBrushKey : "ControlStrongFillColorDisabledBrush");
            if (i == step)
            {
                dot.Stroke = accent;
                dot.StrokeThickness = 1.5;
            }
            else if (IsContrast)
            {
                dot.Stroke = SystemColors.WindowTextBrush;
                dot.StrokeThickness = 1;
            }
            _dots.Children.Add(dot);
        }
    }

    static TextBlock Title(string text, double top = 0)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new(0, top, 0, 0) };
        block.SetResourceReference(FrameworkElement.StyleProperty, "SubtitleTextBlockStyle");
        Parts.Primary(block);
        // Every title gets the same automation id and level-one heading, whatever the screen.
        AutomationProperties.SetAutomationId(block, "WelcomeTitle");
        AutomationProperties.SetHeadingLevel(block, AutomationHeadingLevel.Level1);
        return block;
    }

    static TextBlock Prose(string text, bool secondary, double top = 0)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new(0, top, 0, 0) };
        block.SetResourceReference(FrameworkElement.StyleProperty, "BodyTextBlockStyle");
        if (secondary)
            Secondary(block);
        else
            Parts.Primary(block);
        return block;
    }

    static TextBlock Caption(string text)
    {
        var block = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        block.SetResourceReference(FrameworkElement.StyleProperty, "CaptionTextBlockStyle");
        Secondary(block);
        return block;
    }

    static void Secondary(TextBlock text) => text.SetResourceReference(TextBlock.ForegroundProperty,
        IsContrast ? SystemColors.WindowTextBrushKey : "TextFillColorSecondaryBrush");

    static Button Button(string id, string name)
    {
        var button = new Button { Content = name, MinWidth = 80 };
        AutomationProperties.SetAutomationId(button, id);
        // The automation name repeats the label. Footer later replaces the show-me button's
        // content with a glyph panel, so this name is what keeps it spoken.
        AutomationProperties.SetName(button, name);
        return button;
    }

    static System.Windows.Controls.Border KeyCap(string name)
    {
        var label = new TextBlock { Text = name, FontWeight = System.Windows.FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        label.SetResourceReference(FrameworkElement.StyleProperty, "BodyStrongTextBlockStyle");
        Parts.Primary(label);
        var cap = new System.Windows.Controls.Border { Child = label, BorderThickness = new(1), CornerRadius = new(5), Padding = new(10, 3, 10, 4), VerticalAlignment = VerticalAlignment.Center };
        // In high contrast the border uses the window-text system colour instead of the themed
        // secondary brush.
        cap.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, IsContrast ? SystemColors.WindowTextBrushKey : "TextFillColorSecondaryBrush");
        return cap;
    }

    /// <summary>A checklist line's status mark: the glyph and its semantic stock-brush tone. High contrast deliberately omits the tone.</summary>
    static void Mark(UIElement line, char glyph, string tone)
    {
        if (line is Grid { Children.Count: >= 1, } grid && grid.Children[0] is TextBlock block)
        {
            block.Text = glyph.ToString();
            block.SetResourceReference(TextBlock.ForegroundProperty, IsContrast ? SystemColors.WindowTextBrushKey : tone);
        }
    }

    /// <summary>A language's name in the interface culture, lowered at its start in French, where it sits mid-sentence.</summary>
    static string InlineName(Language? language)
    {
        if (language is null) return "";
        var culture = LanguageNames.Interface(System.Globalization.CultureInfo.CurrentUICulture);
        string name = LanguageNames.Name(language, culture);
        // Only a culture named exactly "fr" is lowered. For example, a name "Anglais" becomes
        // "anglais", and other cultures return the name unchanged.
        return culture.Name == "fr" ? char.ToLower(name[0], culture) + name[1..] : name;
    }

    /// <summary>A point-in-time copy of the page, faded out while the new page slides in.</summary>
    static System.Windows.Shapes.Rectangle? Snapshot(System.Windows.Controls.Grid page)
    {
        if (page.ActualWidth <= 0 || page.ActualHeight <= 0
            || PresentationSource.FromVisual(page) is not { CompositionTarget: { } target })
            return null;
        var matrix = target.TransformToDevice;
        // The bitmap is rendered at device pixels. For example, a 620 × 600 page at a scale of 1.5
        // becomes 930 × 900 px at 144 DPI, so it draws at the page's own size.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(page.ActualWidth * matrix.M11), (int)Math.Ceiling(page.ActualHeight * matrix.M22), 96 * matrix.M11, 96 * matrix.M22, PixelFormats.Pbgra32);
        bitmap.Render(page);
        // Frozen before use so the brush can be shared and needs no change tracking.
        bitmap.Freeze();
        return new()
        {
            Fill = new ImageBrush(bitmap),
            IsHitTestVisible = false,
        };
    }

    /// <summary>
    /// A grid that automation sees as one text element named by its spoken line. Returning no
    /// children hides the keycap and label inside it, so a reader voices only the row's name.
    /// </summary>
    sealed class SpokenRow : Grid
    {
        public SpokenRow(string spoken)
        {
            AutomationProperties.SetName(this, spoken);
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new RowPeer(this);

        sealed class RowPeer(SpokenRow owner) : FrameworkElementAutomationPeer(owner)
        {
            protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;
            protected override string GetClassNameCore() => "SpokenRow";
            protected override List<AutomationPeer>? GetChildrenCore() => null;
        }
    }
}
