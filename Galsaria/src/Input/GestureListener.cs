// One place owns the keyboard hook: it reports and gets out of the way.
//
// The hook lives on a thread of its own. A low-level hook is serviced by the
// thread that installed it, on that thread's message queue; if the UI thread
// owns it, a busy UI thread is a hook that answers late or not at all, and the
// whole keyboard stops for as long as it is busy.
namespace Galsaria.Input;

using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;

using Galsaria.Core;

/// <summary>Translates low-level keyboard events into <see cref="Gesture"/>s
/// using the pure <see cref="TriggerGestureDetector"/>.
///
/// THREADING: the hook callback runs on the listener's own thread and does
/// nothing that can block on another thread: no UI, no network, no clipboard. It
/// drives a small amount of detector state and raises events. The detector's
/// clock is a <see cref="Stopwatch"/> read, so nothing crosses a thread to read
/// the time.</summary>
internal sealed class GestureListener : IDisposable
{
    /// <summary>The tag the injector stamps on every key it sends. Do not echo
    /// that event into the gesture layer. "SHCF": s(83) h(72) c(67) f(70).</summary>
    public const nuint OwnTag = 0x53_48_43_46u;

    /// <summary>A hook event no older than this, in milliseconds, is taken as
    /// happening now.</summary>
    private const uint TickMs = 16;

    /// <summary>
    /// The watchdog beats every 100 ms. A beat more than StallLateness (300 ms) late counts as a
    /// stall.
    /// </summary>
    private static readonly TimeSpan WatchdogPeriod = TimeSpan.FromMilliseconds(100);

    /// <summary>How late one watchdog beat may be before it counts as
    /// stalled.</summary>
    private static readonly TimeSpan StallLateness = TimeSpan.FromMilliseconds(300);

    /// <summary>How long a menu exchange may stay open before a key closes
    /// it.</summary>
    private static readonly TimeSpan MenuLimit = TimeSpan.FromSeconds(35);

    /// <summary>The scan codes of Left Shift and Right Shift as Windows reports
    /// the shifts it makes up itself.</summary>
    private const uint LetGoLeftShift = 0x22A;

    private const uint LetGoRightShift = 0x236;

    /// <summary>
    /// Virtual-key codes polled through IsDown, so only while a mouse move might interrupt.
    /// </summary>
    private static readonly int[] MouseButtons = [0x01, 0x02, 0x04, 0x05, 0x06];

    private readonly TriggerGestureDetector _detector = new(0.3, 0.35, 0.5, 2.0);
    private readonly KeyMapper _mapper = new();
    private readonly KeyboardHook _hook;
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _ready = new();

    /// <summary>The menu-key router: the menu is a transaction between opening
    /// and choosing.</summary>
    private readonly MenuKeyRouter _router = new();

    /// <summary>The operational log: the listener's wiring conditions.</summary>
    private readonly IOperationalLog _log;

    private readonly StallDetector _stalls = new(WatchdogPeriod, StallLateness);

    /// <summary>
    /// Stopwatch timestamp of the previous watchdog beat. Zero until the first beat, which reports
    /// a gap of 0.
    /// </summary>
    private long _lastFire;
    private Dispatcher? _dispatcher;
    private DispatcherTimer? _tick;
    /// <summary>
    /// Virtual key of the last made-up shift, cleared after one following event with that key.
    /// </summary>
    private uint _letGo;

    /// <summary>How many menus have been opened against this listener; each
    /// exchange takes the next number.</summary>
    private int _menus;

    /// <summary>The menu whose exchange is open now, zero while none is.</summary>
    private int _openMenu;

    /// <summary>When the open menu arrived, as a raw reading of the high-resolution
    /// counter.</summary>
    private long _menuOpenedAt;

    public GestureListener(IOperationalLog log)
    {
        this._log = log;
        // The hook is created here but installed on the listener thread in Listen, which then
        // services its callbacks.
        this._hook = new KeyboardHook(this.OnKey);
        // A background thread does not keep the process alive. Highest priority helps the hook
        // answer before Windows gives up on it.
        this._thread = new Thread(this.Listen)
        {
            IsBackground = true,
            Name = "Input",
            Priority = ThreadPriority.Highest,
        };
        this._thread.SetApartmentState(ApartmentState.STA);
    }

    /// <summary>Raised on the listener's thread for each completed gesture.
    /// Handlers return quickly; the coordinator marshals onto the UI
    /// thread.</summary>
    public Action<Gesture>? OnGesture { get; set; }

    /// <summary>Every recognised input, with whether a first tap was still
    /// pending at arrival, and the gesture the detector returned for it (null
    /// when none). A handler returns at once.</summary>
    public Action<TriggerInput, bool, Gesture?>? OnInput { get; set; }

    /// <summary>Raised on this thread after the watchdog installed the hook
    /// again.</summary>
    public Action? OnReinstalled { get; set; }

    /// <summary>Raised on this thread when keys may have gone unheard: the
    /// coordinator abandons a held long press whose release was not
    /// heard.</summary>
    public Action? OnUnheard { get; set; }

    /// <summary>The menu was opened, with the side and the menu's number.</summary>
    public Action<TriggerSide, int>? OnMenuOpen { get; set; }

    /// <summary>A routed key's menu action, with the number of the exchange it
    /// belongs to (zero outside a menu).</summary>
    public Action<int, MenuAction>? OnMenuKey { get; set; }

    /// <summary>A mouse button went down: for session resets / dismisses.</summary>
    public Action? OnPress { get; set; }

    /// <summary>Raised on this thread when the first tap of a series is recorded
    /// (armed). The coordinator starts the tray flash from here.</summary>
    public Action? OnFirstTap { get; set; }

    /// <summary>Every key event the hook passes on, keyboard only (no mouse
    /// moves/buttons), with its scan code, extended flag, and timestamp (seconds,
    /// the listener clock the detector reads).</summary>
    public Action<KeyEvent, uint, bool, double>? OnKeyEvent { get; set; }

    /// <summary>A mouse interrupt reached the detector, at <see cref="Now"/>.</summary>
    public Action<double>? OnMouseInterrupt { get; set; }

    /// <summary>The current time on the gesture clock.</summary>
    public static double Clock => Now;

    public void Start()
    {
        this._thread.Start();
        this._ready.Wait();  // the hook is installed before anyone asks
    }

    /// <summary>Opens the menu from the coordinator, on the listener's thread.
    /// <paramref name="opened"/>, when given, receives the menu's number in
    /// place of <see cref="OnMenuOpen"/>.</summary>
    public void OpenMenu(TriggerSide side, Action<int>? opened) =>
        this._dispatcher?.BeginInvoke(
            DispatcherPriority.Send,
            new Action(() => this.OpenRouter(side, opened)));

    /// <summary>Closes the open exchange from the coordinator. A number already
    /// closed is not heard again: an exchange that has ended never opens one.</summary>
    public void CloseMenu(int menu) =>
        this._dispatcher?.BeginInvoke(
            DispatcherPriority.Send,
            new Action(() =>
            {
                // Menu numbers only grow, so a close that arrives late for an earlier exchange
                // never ends a newer one.
                if (menu == this._openMenu)
                {
                    this.CloseRouter();
                }
            }));

    public void Dispose()
    {
        if (this._dispatcher is { } dispatcher)
        {
            // InvokeShutdown makes Dispatcher.Run return on the listener thread, which then
            // uninstalls the hook. Join waits for that. If Start was never called there is no
            // dispatcher and no thread to join.
            dispatcher.InvokeShutdown();
            this._thread.Join();
        }

        this._ready.Dispose();
    }

    /// <summary>
    /// Elapsed time since counter zero, that is, the raw high-resolution counter in seconds. It is
    /// readable from any thread and does not follow wall-clock changes.
    /// </summary>
    private static double Now =>
        Stopwatch.GetElapsedTime(0).TotalSeconds;

    private void Listen()
    {
        // This creates the dispatcher for this thread. The timers below must be created after it
        // so that they tick here.
        this._dispatcher = Dispatcher.CurrentDispatcher;
        this._tick = new DispatcherTimer(DispatcherPriority.Send);

        // The mouse is a record, not a clock: the keys carry the decision.
        using MouseSink mouse = new(this.OnMouse);

        this._tick.Tick += (_, _) => this.Feed(this._detector.Tick(Now));

        // The watchdog. A low-level hook is serviced by the very thread that
        // installed it, on that thread's message queue. A hook that answers too
        // late can be dropped by Windows; a later install restores it.
        DispatcherTimer watchdog = new(DispatcherPriority.Send) { Interval = WatchdogPeriod };
        watchdog.Tick += (_, _) => this.Watch();

        // Install before _ready is set, so Start returns only with the hook in place. The
        // watchdog's first beat comes only once Dispatcher.Run pumps.
        this._hook.Install();

        watchdog.Start();
        this._ready.Set();

        Dispatcher.Run();

        this._hook.Uninstall();
    }

    private void Watch()
    {
        bool stalled = this._stalls.Fired(Stopwatch.GetElapsedTime(0));

        long now = Stopwatch.GetTimestamp();
        // With the last beat 100 ms ago, gap is 100. A late beat shows as a larger gap in the log.
        long gap = this._lastFire == 0
            ? 0
            : (long)Stopwatch.GetElapsedTime(this._lastFire, now).TotalMilliseconds;
        this._lastFire = now;

        // A healthy beat, neither stalled nor missing its handle, changes nothing.
        if (!stalled && this._hook.IsInstalled)
        {
            return;
        }

        // Read before Install, which uninstalls first and would hide the previous state.
        bool wasInstalled = this._hook.IsInstalled;
        this._hook.Install();

        this._log.Write(
            LogLevel.Info,
            "input",
            "hook.reinstalled",
            [
                LogField.Of("reason", stalled ? "stall" : "missing_handle"),
                LogField.Of("gapMs", gap),
                LogField.Of("heldBefore", wasInstalled),
                LogField.Of("heldAfter", this._hook.IsInstalled),
            ]);

        this.OnReinstalled?.Invoke();

        // The mapper may have remembered a modifier the OS never repeated after
        // the hook went missing: reset it against the held set.
        this._mapper.Reset(
            KeyMapper.Modifiers.Where(IsDown).ToHashSet());

        // The router may hold a menu key that Windows ate while the hook was
        // missing: the same move, against the same held set.
        this._router.ForgetReleased(IsDown);

        // Time passed while no key was heard: a hold still rising cannot still
        // be the truth.
        this.Unheard(Now);
    }

    private bool OnKey(NativeMethods.KbdLlHookStruct key)
    {
        // Shifts Windows makes up are not the user's keys.
        if (this.IsMadeUp(key))
        {
            // Returning false lets the key through to other hooks and the target window.
            return false;
        }

        bool isUp = (key.Flags & 0x80) != 0;  // LLKHF_UP
        // Only keys injected with this program's own tag are skipped. Keys injected by other
        // programs still count as the user's input.
        bool injected = (key.Flags & 0x10) != 0  // LLKHF_INJECTED
            && key.ExtraInfo == OwnTag;

        // The detector's clock is the hook's own event time: the hook queue is
        // serviced between listener ticks, and the two clocks disagree by
        // however long a keypress or another hook sat queued.
        double at = TimeOf(key);

        // Keys this program sent itself stay out of the gesture layer.
        if (injected)
        {
            return false;
        }

        // Whether the menu consumed the key decides whether it is swallowed. The mapper and
        // detector still see it either way.
        bool menuAte = this.Route((int)key.VirtualKey, isUp);

        // A modifier going down forgets any modifier the mapper still holds
        // whose release was never heard; the held set answers "down" for a
        // modifier the user really holds.
        bool ownModifierDown = !isUp
            && !injected
            && KeyMapper.Modifiers.Contains((int)key.VirtualKey);
        // Only a modifier press pays for the held-key query. Unheard runs only when a stale
        // modifier was actually dropped.
        if (ownModifierDown && this._mapper.ForgetReleased(IsDown))
        {
            this.Unheard(at);
        }

        // Flag 0x01 is LLKHF_EXTENDED.
        this.OnKeyEvent?.Invoke(new KeyEvent((int)key.VirtualKey, isUp, injected), key.ScanCode, (key.Flags & 0x01) != 0, at);  // LLKHF_EXTENDED

        TriggerInput? input = this._mapper.Map(new KeyEvent((int)key.VirtualKey, isUp, injected));
        if (input is not null)
        {
            this.Take(input, at);
        }

        return menuAte;
    }

    /// <summary>Lets the menu take a routed key and reports what the key
    /// provoked. Returns whether the menu consumed the key.</summary>
    private bool Route(int virtualKey, bool isUp)
    {
        // An exchange that has outlived its bound is over. The age is real
        // elapsed time.
        if (this._openMenu != 0
            && Stopwatch.GetElapsedTime(this._menuOpenedAt) > MenuLimit)
        {
            // Closing first means the key is routed and reported as outside any menu, with number
            // zero.
            this.CloseRouter();
        }

        // The exchange's number is taken before the action can close it, so the
        // report still names the exchange it closes. Zero outside the menu.
        int before = this._openMenu;
        (bool consumed, MenuAction action) = this._router.Route(new KeyEvent(virtualKey, isUp, false));
        if (action is MenuAction.None)
        {
            return consumed;
        }

        // The closing actions end the exchange, and its number with it.
        if (action is MenuAction.Close or MenuAction.Pick)
        {
            this.CloseRouter();
        }

        // before still names the exchange, even after CloseRouter has reset _openMenu.
        this.OnMenuKey?.Invoke(before, action);

        return consumed;
    }

    /// <summary>Opens the menu: the router's explicit open, the number, the
    /// bound's clock. <paramref name="opened"/>, when given, receives the
    /// number in place of <see cref="OnMenuOpen"/>.</summary>
    private void OpenRouter(TriggerSide side, Action<int>? opened = null)
    {
        // Numbers start at 1, so zero stays free to mean no open exchange.
        this._openMenu = ++this._menus;
        this._menuOpenedAt = Stopwatch.GetTimestamp();
        // The router's held keys are checked against the keys really down before the exchange
        // starts.
        this._router.ForgetReleased(IsDown);
        this._router.Open();

        if (opened is not null)
        {
            // Exactly one of the two is told the number, never both.
            opened(this._openMenu);
        }
        else
        {
            this.OnMenuOpen?.Invoke(side, this._openMenu);
        }
    }

    /// <summary>Closes the exchange's bookkeeping: the number leaves before the
    /// router does, so no line it feeds can carry it into the next menu.</summary>
    private void CloseRouter()
    {
        this._openMenu = 0;
        this._router.Close();
    }

    /// <summary>A shift Windows made up, and the press that follows it with
    /// the same virtual key: neither reaches the detector.</summary>
    private bool IsMadeUp(NativeMethods.KbdLlHookStruct key)
    {
        uint scan = key.ScanCode;
        // The made-up shift is dropped and its virtual key remembered.
        bool letsGo = scan is LetGoLeftShift or LetGoRightShift;
        if (letsGo)
        {
            this._letGo = key.VirtualKey;
            return true;
        }

        if (key.VirtualKey != this._letGo)
        {
            return false;
        }

        this._letGo = 0;
        // The next event with that key is dropped only if it is a press. A release passes. Either
        // way the memory is cleared after one event.
        return (key.Flags & 0x80) == 0;  // LLKHF_UP
    }

    private void OnMouse(MouseInput mouse)
    {
        if (mouse.IsPress)
        {
            this.OnPress?.Invoke();
        }

        // A button or wheel interrupts. A move interrupts only while the
        // detector is waiting and a button is held; the buttons are polled only
        // then, not on every move.
        if (mouse.IsButtonOrWheel || (this._detector.TickTime is not null && MouseButtons.Any(IsDown)))
        {
            double at = Now;
            this.OnMouseInterrupt?.Invoke(at);
            this.Take(new TriggerInput.Interrupt(), at);
        }
    }

    /// <summary>Hands one recognised input to the detector, reports it (with
    /// whether its first tap was still pending at arrival, and the gesture the
    /// detector returns for it) and feeds the result into the tick pump.</summary>
    private void Take(TriggerInput input, double at)
    {
        bool pendingBefore = this._detector.FirstTapPending(at);
        Gesture? fired = this._detector.Handle(input, at);

        this.OnInput?.Invoke(input, pendingBefore, fired);

        // A first tap recorded nothing else: the flash starts from here.
        if (!pendingBefore && this._detector.FirstTapPending(at))
        {
            this.OnFirstTap?.Invoke();
        }

        this.Feed(fired);
    }

    /// <summary>Keys may have gone unheard: every hold in flight
    /// abandons.</summary>
    private void Unheard(double at)
    {
        // An interrupt makes the detector abandon any hold in flight. Whatever gesture that yields
        // is still fed.
        this.Feed(this._detector.Handle(new TriggerInput.Interrupt(), at));
        this.OnUnheard?.Invoke();
    }

    private void Feed(Gesture? gesture)
    {
        // A long press opens the menu.
        if (gesture is Gesture.LongPress longPress)
        {
            this.OpenRouter(longPress.Side);
        }

        if (gesture is not null)
        {
            this.OnGesture?.Invoke(gesture);
        }

        // Every fed result, including null, re-arms or stops the tick to match the detector's new
        // deadline.
        this.ScheduleTick();
    }

    private void ScheduleTick()
    {
        if (this._detector.TickTime is not { } due)
        {
            // No deadline means nothing to time out, so the timer stays stopped.
            this._tick!.Stop();
            return;
        }

        // With the deadline at 2.40 s and now at 2.25 s, the interval is 0.15 s. A deadline
        // already passed gives zero and ticks at once.
        this._tick!.Interval = TimeSpan.FromSeconds(Math.Max(0, due - Now));
        this._tick.Start();
    }

    /// <summary>The hook event's own time, on the same clock the detector
    /// uses.</summary>
    private static double TimeOf(NativeMethods.KbdLlHookStruct key)
    {
        uint ticks = unchecked((uint)Environment.TickCount);
        // Unchecked 32-bit subtraction survives the TickCount wrap. With ticks = 5 and Time =
        // 0xFFFFFFFB, age = 10.
        uint age = unchecked(ticks - key.Time);

        // An age within a tick is now; one beyond a second is not trusted, and
        // the listener's clock stands in.
        if (age is > TickMs and <= 1000)
        {
            return Now - (age - TickMs) / 1000.0;
        }

        return Now;
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState makes the short negative when the key is down at the moment
    /// of the call.
    /// </summary>
    private static bool IsDown(int virtualKey) =>
        NativeMethods.GetAsyncKeyState(virtualKey) < 0;
}

/// <summary>Owns the keyboard hook's lifetime. Held on its own (listener)
/// thread only.</summary>
internal sealed class KeyboardHook
{
    private Func<NativeMethods.KbdLlHookStruct, bool> _onKey;
    private NativeMethods.HookProc? _procedure;
    private nint _handle;

    public KeyboardHook(Func<NativeMethods.KbdLlHookStruct, bool> onKey) => this._onKey = onKey;

    public bool IsInstalled => this._handle != 0;

    /// <returns>Whether the hook is installed afterwards.</returns>
    public bool Install()
    {
        // Uninstalling first means a reinstall never leaves two hooks calling OnKey.
        this.Uninstall();

        // The delegate is a member, not a local: a collected delegate is a
        // callback into freed code, and Windows would call it anyway.
        this._procedure ??= this.OnKey;

        // Thread id 0 makes the hook global. The module handle is this process's own.
        this._handle = NativeMethods.SetWindowsHookExW(
            13,  // WH_KEYBOARD_LL
            this._procedure,
            NativeMethods.GetModuleHandleW(null),
            0);

        return this.IsInstalled;
    }

    public void Uninstall()
    {
        NativeMethods.UnhookWindowsHookEx(this._handle);
        this._handle = 0;
    }

    /// <summary>
    /// A negative code must go straight to CallNextHookEx without being read.
    /// </summary>
    private nint OnKey(int code, nint wParam, nint lParam)
    {
        // A key the listener takes is swallowed.
        if (code >= 0 && this._onKey(Marshal.PtrToStructure<NativeMethods.KbdLlHookStruct>(lParam)))
        {
            // A nonzero return stops the key at this hook: later hooks and the target window never
            // see it.
            return 1;
        }

        // Any other code passes through untouched, on the next hook.
        return NativeMethods.CallNextHookEx(0, code, wParam, lParam);
    }
}
