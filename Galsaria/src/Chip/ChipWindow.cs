namespace Galsaria.Chip;

using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Galsaria.Core;
using Rect = Galsaria.Core.Rect;

/// <summary>The chip floating above a selection: the three states of one origin.</summary>
internal sealed class ChipWindow
{
    /// <summary>
    /// Distance between the selection and the chip, in device-independent units; it is multiplied
    /// by the monitor scale before use.
    /// </summary>
    private const double Gap = 6;
    /// <summary>
    /// Space kept to the right of the chip's left edge. The x clamp pulls the chip left so that 200
    /// × scale pixels stay on screen.
    /// </summary>
    private const double RoomRight = 200;
    private const double HoverTolerance = 4;

    /// <summary>What a later shortcut press should do.</summary>
    public static string Status(ChipState state) => state switch
    {
        ChipState.ReadyLeft => "ready:left",
        ChipState.ReadyRight => "ready:right",
        ChipState.Correcting => "correcting",
        ChipState.Translating => "translating",
        ChipState.Done => "done",
        ChipState.Copied => "copied",
        ChipState.NothingSelected => "nothingSelected",
        _ => "failed",
    };

    private static readonly TimeSpan FadeOut = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan PointerPoll = TimeSpan.FromMilliseconds(40);

    private readonly Window _window = Floating.Create("GalsariaChip", clickThrough: true);
    private readonly DispatcherTimer _hide;
    private readonly DispatcherTimer _pointer;
    private bool _isRetired;
    /// <summary>
    /// The window origin already includes the padding offset. Hover hit-testing and the rebuild on
    /// hover both read the origin and scale from here.
    /// </summary>
    private (ChipState State, Lining Lining, Motion Motion, double X, double Y, double Scale)? _shown;
    private Action? _stop;
    private bool _isHovered;

    public ChipWindow()
    {
        _hide = new DispatcherTimer(DispatcherPriority.Normal, _window.Dispatcher) { Interval = FadeOut };
        _hide.Tick += (_, _) => { _hide.Stop(); Hide(); };
        _pointer = new DispatcherTimer(DispatcherPriority.Normal, _window.Dispatcher) { Interval = PointerPoll };
        _pointer.Tick += (_, _) => FollowPointer();
    }

    /// <summary>Opens the chip in its selection-following position for the given state.</summary>
    public void Show(ChipState state, Rect selection, Lining lining)
    {
        // Ready states count as working too. They get a stop control and the lined opening, but
        // hover only counts in correcting and translating.
        var working = state is ChipState.ReadyLeft or ChipState.ReadyRight or ChipState.Correcting or ChipState.Translating;
        var motion = Look.Animates ? Motion.Polite : Motion.Off;
        var content = ChipDrawing.Build(state, Look.Current(lining), isLined: working, width: null, motion: motion);
        var (screen, scale) = Anchor.Screen(selection);
        var (_, height) = Present(state, content, scale);

        // Above the left end of the selection, below it when there's no room above.
        double pad = 8 * scale, outer = height - 2 * pad;
        double y = selection.Y - Gap * scale - outer;
        if (y < screen.Y) y = selection.Bottom + Gap * scale;
        // The Math.Max keeps the upper bound from falling below screen.Y on a short screen.
        // Math.Clamp throws when min exceeds max.
        y = Math.Clamp(y, screen.Y, Math.Max(screen.Y, screen.Bottom - outer));
        double x = Math.Clamp(selection.X, screen.X, Math.Max(screen.X, screen.Right - RoomRight * scale));

        // The window carries pad pixels of margin around the visible chip. Both the stored origin
        // and the placement are moved back by that pad.
        _shown = (state, lining, motion, x - pad, y - pad, scale);
        // A new face always starts unhovered and click-through, so a stop left hovered on the last
        // face cannot keep catching clicks.
        _isHovered = false;
        Floating.SetClickThrough(_window, true);
        Floating.ShowAt(_window, x - pad, y - pad);
        Enter(content, working, motion != Motion.Off);
    }

    /// <summary>A visible stop control that looks and behaves as one hover target.</summary>
    public void OfferStop(Action stop)
    {
        _stop = stop;
        _pointer.Start();
    }

    /// <summary>Takes the stop away when that working state has ended.</summary>
    public void WithdrawStop()
    {
        _stop = null;
        _pointer.Stop();
        SetHovered(false);
    }

    /// <summary>Polls the pointer to tell whether it is over the chip.</summary>
    private void FollowPointer()
    {
        // While the fade timer runs the chip is on its way out, so the pointer never counts as
        // hovering then.
        if (_shown is not { } shown || !_window.IsVisible || _hide.IsEnabled) { SetHovered(false); return; }
        NativeMethods.GetCursorPos(out var point);
        // Width and Height are device-independent, so scale turns them into physical pixels. The
        // pad insets to the visible chip and the tolerance widens it. With scale 2, X 100 and
        // Width 120, left is 108 and right is 332.
        double pad = 8 * shown.Scale, tolerance = HoverTolerance * shown.Scale;
        double left = shown.X + pad - tolerance, top = shown.Y + pad - tolerance;
        double right = shown.X + _window.Width * shown.Scale - pad + tolerance;
        double bottom = shown.Y + _window.Height * shown.Scale - pad + tolerance;
        SetHovered(point.X >= left && point.X <= right && point.Y >= top && point.Y <= bottom);
    }

    private void SetHovered(bool isHovered)
    {
        // && binds tighter than ||. Hover is kept only when a stop is offered and the state is
        // correcting or translating.
        if (isHovered && _stop is null || _shown is not { State: ChipState.Correcting or ChipState.Translating }) isHovered = false;
        if (isHovered == _isHovered) return;
        // With no chip shown there is nothing to redraw, so only the flag is recorded.
        if (_shown is not { } shown) { _isHovered = isHovered; return; }
        _isHovered = isHovered;
        // The stop handler is wired only while hovered. It is clickable exactly when the window
        // stops being click-through.
        var content = ChipDrawing.Build(shown.State, Look.Current(shown.Lining),
            isLined: true, width: null, motion: shown.Motion, stop: isHovered ? Stop : null);
        Floating.Fit(_window, content, shown.Scale);
        Floating.SetClickThrough(_window, !isHovered);
    }

    /// <summary>Raises a screen-reader announcement from the chip.</summary>
    public void Announce(string words)
    {
        // The peer can be null, in which case no announcement is raised.
        UIElementAutomationPeer.CreatePeerForElement(_window)?
            .RaiseNotificationEvent(AutomationNotificationKind.ActionCompleted,
                AutomationNotificationProcessing.ImportantMostRecent, words, "GalsariaChipStopped");
    }

    private void Stop() => _stop?.Invoke();

    /// <summary>Eases the chip out where it is — its position never moves.</summary>
    public void Dismiss()
    {
        // A chip that is already hidden or fading is left alone, so a second dismissal does not
        // restart the fade.
        if (!_window.IsVisible || _hide.IsEnabled) return;
        if (!Look.Animates) { Hide(); return; }   // no animation: gone at once
        // The fade lasts as long as the hide timer's interval, so the window hides as the fade
        // ends.
        _window.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, FadeOut));
        _hide.Start();
    }

    /// <summary>Closes instead of hiding, for when the app is being replaced.</summary>
    public void Retire()
    {
        _isRetired = true;
        // A hidden chip closes at once. A visible one fades first, and Hide closes it because the
        // retired flag is set.
        if (!_window.IsVisible) { _window.Close(); return; }
        Dismiss();
    }

    private void Hide()
    {
        _pointer.Stop();   // the shapes it reads are gone with the chip
        _window.Hide();
        // A retired chip is closed once it is hidden.
        if (_isRetired) _window.Close();
    }

    /// <summary>Puts a chip face into place: size and automation properties.</summary>
    private (double Width, double Height) Present(ChipState state, FrameworkElement content, double scale, string? status = null)
    {
        // A hide still pending from an earlier dismissal would otherwise hide the face being put
        // up now.
        _hide.Stop();
        // A fade still running from the last dismissal would otherwise hold this content invisible.
        _window.BeginAnimation(UIElement.OpacityProperty, null);
        // Sets full opacity once the fade animation has been removed.
        _window.Opacity = 1;
        AutomationProperties.SetItemStatus(_window, status ?? Status(state));
        AutomationProperties.SetName(_window, state is null ? "" : Galsaria.Chip.Words.Spoken(state));
        // Only a failed state carries help text. Every other state clears it, so an earlier
        // failure's text is not read out later.
        AutomationProperties.SetHelpText(_window, state is ChipState.Failed f ? f.WordsKey : "");
        return Floating.Fit(_window, content, scale);
    }

    /// <summary>Opens from the anchor edge, like the menu, unless the system asks for none.</summary>
    private static void Enter(FrameworkElement content, bool isLined, bool animates)
    {
        if (!animates)   // opacity transition only
        {
            // Without scale motion the content only fades in, over 120 ms.
            content.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120)));
            return;
        }
        // Working faces unfold downward from the top centre. The others grow out of their
        // bottom-left corner.
        content.RenderTransformOrigin = isLined ? new Point(0.5, 0) : new Point(0, 1);
        var scale = new ScaleTransform(1, 1);
        content.RenderTransform = scale;
        if (isLined)
        {
            scale.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(420)) { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 } });
            return;
        }
        var grow = new DoubleAnimation(0.88, 1, TimeSpan.FromMilliseconds(250)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        // One animation instance drives both axes, so the chip grows from 0.88 to 1 evenly.
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        content.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
    }
}
