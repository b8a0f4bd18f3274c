namespace Galsaria.Core;

/// <summary>The foreground window and where it sits on screen.</summary>
/// <param name="CursorShowing">Whether the mouse pointer is visible.</param>
/// <param name="Clip">The rectangle the pointer is confined to, or a degenerate rectangle
/// when there is none.</param>
/// <param name="ShowsCaret">Whether a text caret is blinking, which implies a text field has
/// keyboard focus.</param>
/// <param name="WindowClass">The Win32 class name of the foreground window.</param>
/// <param name="Executable">The file name of its image, with the extension, such as "notepad.exe".</param>
public sealed record WindowFacts(
    NotificationState Notification,
    PixelBox Window,
    PixelBox Monitor,
    PixelBox VirtualScreen,
    bool CursorShowing,
    PixelBox Clip,
    bool ShowsCaret,
    string WindowClass,
    string Executable);

/// <summary>
/// Decides whether the foreground window refuses to be driven: full-screen, held by a game,
/// or a terminal.
/// </summary>
public static class ForegroundGate
{
    /// <summary>Why the foreground window refuses to be driven, or null if it is not refusing.</summary>
    public static WindowBlock? Blocks(WindowFacts window)
    {
        // Order matters: a terminal under quiet hours or presentation mode reports FullScreen
        // rather than Terminal, so IsFullScreen is true for it.
        if (window.Notification is NotificationState.QuietTime or NotificationState.PresentationMode)
            return WindowBlock.FullScreen;
        if (IsHeld(window))
            return WindowBlock.Game;
        return Terminals.IsTerminal(window.WindowClass, window.Executable) ? WindowBlock.Terminal : null;
    }

    /// <summary>True when the foreground window is blocked as full-screen or as a game.</summary>
    public static bool IsFullScreen(WindowFacts window) => Blocks(window) is WindowBlock.FullScreen or WindowBlock.Game;

    /// <summary>
    /// Whether typed text deserves a focus probe: nothing blocks the window, it covers its
    /// monitor or notifications report busy, and neither the pointer nor a caret shows.
    /// </summary>
    public static bool NeedsTextFocus(WindowFacts window) =>
        Blocks(window) is null &&
        (window.Window.Holds(window.Monitor) || window.Notification == NotificationState.Busy) &&
        !window.CursorShowing && !window.ShowsCaret;

    /// <summary>
    /// True when the foreground window *owns* keyboard and mouse: the pointer is confined to
    /// a rectangle smaller than the virtual screen, and the window covers that rectangle.
    /// </summary>
    private static bool IsHeld(WindowFacts window) =>
        window.Clip is { Width: > 0, Height: > 0 } clip &&
        (clip.Width < window.VirtualScreen.Width || clip.Height < window.VirtualScreen.Height) &&
        window.Window.Holds(clip);
}

/// <summary>
/// Admits or refuses the foreground window and its keyboard focus, reporting each refusal.
/// </summary>
public sealed class TargetGate : ITargetGate
{
    /// <summary>The longest the focus probe is waited for.</summary>
    public static readonly TimeSpan FocusLimit = TimeSpan.FromMilliseconds(80);

    private readonly ITargetProbe _probe;
    private readonly TimeProvider _clock;

    public TargetGate(ITargetProbe probe, TimeProvider clock)
    {
        _probe = probe;
        _clock = clock;
    }

    /// <summary>Told which reason refused, once per sample it refused, within the sample.</summary>
    public Action<string>? Refused { get; set; }

    public bool AdmitsWindow()
    {
        var window = ForegroundGate.Blocks(_probe.Window());
        // The reason is the enum name lower-cased, so FullScreen is reported as
        // "window:fullscreen".
        if (window is not null) Refused?.Invoke("window:" + window.Value.ToString().ToLowerInvariant());
        return window is null;
    }

    /// <summary>True while the foreground window is blocked as full-screen or as a game.</summary>
    public bool IsFullScreen() => ForegroundGate.IsFullScreen(_probe.Window());

    /// <summary>
    /// Whether keyboard focus is somewhere that accepts typed text. A probe that fails or
    /// exceeds <see cref="FocusLimit"/> counts as no answer, which <see cref="FocusRule"/> judges.
    /// </summary>
    public async Task<bool> AdmitsFocus()
    {
        // Sampled before the probe is awaited, so FocusRule weighs focus against the window as it
        // stood up to FocusLimit earlier.
        var window = _probe.Window();
        FocusFacts? focused;
        try
        {
            // WaitAsync stops waiting after FocusLimit on the given clock but does not stop the
            // probe itself. With ConfigureAwait(false), the rest of the method, including Refused,
            // may run on a pool thread.
            focused = await _probe.Focus().WaitAsync(FocusLimit, _clock).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A timeout, a faulted probe and a cancelled one all end here as no answer.
            focused = null;
        }
        var admits = FocusRule.Admits(focused, window);
        // A null answer reports "focus:none"; otherwise the refused control type is reported.
        if (!admits) Refused?.Invoke(focused is null ? "focus:none" : $"focus:{focused.ControlType}");
        return admits;
    }
}
