/*
 * Runs a dedicated high-priority STA thread with its own dispatcher, through which all timed work
 * on a Core.StickyKeysCover passes. Trigger input from other threads is queued onto that
 * dispatcher, and every change goes through Update, which applies it under the lock and then
 * re-arms the timer from the cover's NextTick. A hidden window on the same thread restores the
 * setting when the session ends and reports system Sticky Keys changes to the cover. The
 * constructor blocks until the thread is ready, so Handle and Unheard can use the dispatcher at
 * once.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Galsaria.Input;

/// <summary>
/// Takes Sticky Keys down while a trigger is in progress and puts the setting back afterwards,
/// on quit, and when the session ends.
/// </summary>
internal sealed class StickyKeysGuard : IDisposable
{
    /// <summary>Reads and writes the live Sticky Keys setting through the system API.</summary>
    private sealed class LiveStickyKeys : Core.IStickyKeys
    {
        public uint? Read()
        {
            NativeMethods.StickyKeysState state = NewState();
            // Null on a failed call, so a failure is not mistaken for flags of zero.
            return NativeMethods.SystemParametersInfoW(NativeMethods.SpiGetStickyKeys, state.Size, ref state, 0)
                ? state.Flags
                : null;
        }

        public bool Set(uint flags)
        {
            NativeMethods.StickyKeysState state = NewState();
            state.Flags = flags;
            return NativeMethods.SystemParametersInfoW(NativeMethods.SpiSetStickyKeys, state.Size, ref state, 0);
        }

        /// <summary>What the user's own registry says, which is not what the live setting is mid-hold.</summary>
        public uint? Stored()
        {
            uint stored;
            using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Control Panel\Accessibility\StickyKeys");
            // Null when the key or value is missing or the value is not a number string.
            return uint.TryParse(key?.GetValue("Flags") as string, out stored) ? stored : null;
        }

        /// <summary>
        /// SystemParametersInfo reads the struct's size field, so every state is built here.
        /// </summary>
        private static NativeMethods.StickyKeysState NewState() => new()
        {
            Size = (uint)Marshal.SizeOf<NativeMethods.StickyKeysState>(),
        };
    }

    private const int WmEndSession = 0x0016;

    private readonly Core.StickyKeysCover _cover;
    private readonly Thread _thread;
    private Dispatcher? _dispatcher;
    private DispatcherTimer? _timer;

    /// <summary>Whether a trigger run is in progress; interrupts outside a run are ignored.</summary>
    private bool _isInRun;

    private readonly Lock _lock = new();
    private readonly ManualResetEventSlim _ready = new();

    public StickyKeysGuard(Func<bool> mayCover, Core.IOperationalLog log)
    {
        // A key counts as down when GetAsyncKeyState's high bit is set, which makes the short
        // negative.
        _cover = new Core.StickyKeysCover(new LiveStickyKeys(),
            key => NativeMethods.GetAsyncKeyState(key) < 0, () => Stopwatch.GetElapsedTime(0).TotalSeconds,
            mayCover, log);

        // Background so it cannot keep the process alive; STA because the dispatcher and
        // HwndSource need it.
        _thread = new Thread(Run) { IsBackground = true, Name = "Sticky Keys", Priority = ThreadPriority.Highest };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // Returns only after Run has set _dispatcher and _timer.
        _ready.Wait();
    }

    /// <summary>Passes trigger input to the cover on the guard thread.</summary>
    public void Handle(Core.TriggerInput input, bool firstTapPending, Core.Gesture gesture)
    {
        bool isInterrupt = input is Core.TriggerInput.Interrupt;
        // _isInRun lives on the caller's thread: an interrupt ends a run, and any other input
        // starts or continues one.
        if (isInterrupt && !_isInRun)
        {
            return;
        }
        _isInRun = !isInterrupt;

        _dispatcher!.BeginInvoke(DispatcherPriority.Send, () =>
            Update(() => _cover.Handle(input, firstTapPending, gesture)));
    }

    public void Unheard() => _dispatcher!.BeginInvoke(DispatcherPriority.Send, () => Update(_cover.Unheard));

    public void PutBack(string reason)
    {
        using Lock.Scope scope = _lock.EnterScope();
        // Runs under the lock on the caller's thread, so it works from Dispose after the
        // dispatcher has stopped.
        _cover.Recovering(reason);
        _cover.PutBack();
    }

    public void Dispose()
    {
        // Shutting down and joining first means no guard-thread update can run after the final
        // restore.
        _dispatcher!.InvokeShutdown();
        _thread.Join();
        PutBack("quit");
        _ready.Dispose();
    }

    // Everything below runs on the guard thread.

    private void Run()
    {
        _dispatcher = Dispatcher.CurrentDispatcher;
        _timer = new DispatcherTimer(DispatcherPriority.Send);
        _timer.Tick += (_, _) => Update(_cover.Tick);

        using HwndSource source = new(new HwndSourceParameters("Galsaria session") { WindowStyle = 0 });
        source.AddHook(OnMessage);

        _ready.Set();
        Dispatcher.Run();
    }

    private static double Now => Stopwatch.GetElapsedTime(0).TotalSeconds;

    private void Update(Action change)
    {
        double? due;
        using (Lock.Scope _ = _lock.EnterScope())
        {
            // The change and the NextTick read share one lock, so PutBack cannot land between
            // them.
            change();
            due = _cover.NextTick;
        }

        if (due is not { } at)
        {
            _timer!.Stop();
            return;
        }

        // With NextTick 10.5 and Now 10.2 the interval is 0.3 s; an overdue tick gets 0 and fires
        // at once.
        _timer!.Interval = TimeSpan.FromSeconds(Math.Max(0, at - Now));
        _timer.Start();
    }

    private nint OnMessage(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        switch (message)
        {
            // A nonzero wParam means the session is actually ending.
            case WmEndSession when wParam != 0:
                PutBack("session_end");
                break;
            case NativeMethods.WmSettingChange when wParam == NativeMethods.SpiSetStickyKeys:
                Update(_cover.Announced);
                break;
        }
        return 0;
    }
}
