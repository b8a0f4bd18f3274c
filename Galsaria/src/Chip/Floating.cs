namespace Galsaria.Chip;

using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Media;

/// <summary>The chip and the menu are both transparent windows that never take focus.</summary>
internal static class Floating
{
    /// <summary>A tool window that keeps the selection: no activation, no task bar entry, no focus, and click-through as configured.</summary>
    public static Window Create(string automationId, bool clickThrough)
    {
        var window = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowActivated = false,
            ShowInTaskbar = false,
            Topmost = true,
            ResizeMode = ResizeMode.NoResize,
            Focusable = false,
        };

        // Its automation id, so the system can find it.
        AutomationProperties.SetAutomationId(window, automationId);

        // EnsureHandle creates the native window before it is ever shown, so the extended styles
        // are in place before its first appearance.
        var handle = new WindowInteropHelper(window).EnsureHandle();
        var exStyle = NativeMethods.GetWindowLongPtr(handle, -20 /*GWL_EXSTYLE*/);
        // The flags are ORed into the existing extended style, so styles WPF set are kept.
        exStyle |= (IntPtr)(0x0800_0080L /*WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW*/
            | (clickThrough ? 0x20L /*WS_EX_TRANSPARENT*/ : 0L));
        NativeMethods.SetWindowLongPtr(handle, -20 /*GWL_EXSTYLE*/, exStyle);
        return window;
    }

    /// <summary>Switches click-through on a live window: working states are click-through except the stop line.</summary>
    public static void SetClickThrough(Window window, bool clickThrough)
    {
        var handle = new WindowInteropHelper(window).Handle;
        var exStyle = NativeMethods.GetWindowLongPtr(handle, -20 /*GWL_EXSTYLE*/);
        // Only the click-through bit changes; every other extended style is left intact.
        exStyle = clickThrough
            ? exStyle | 0x20 /*WS_EX_TRANSPARENT*/
            : exStyle & ~(IntPtr)0x20;
        NativeMethods.SetWindowLongPtr(handle, -20 /*GWL_EXSTYLE*/, exStyle);
    }

    /// <summary>Sizes a window to its content, measured where nothing constrains it, and returns it in physical pixels.</summary>
    public static (double Width, double Height) Fit(Window window, FrameworkElement content, double scale)
    {
        // Measured against infinite space, the content reports its natural size before the window
        // is sized.
        content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        window.Content = content;
        // Rounding up to whole units keeps a fractional size from clipping the edge; 120.3 becomes
        // 121.
        window.Width = Math.Ceiling(content.DesiredSize.Width);
        window.Height = Math.Ceiling(content.DesiredSize.Height);
        return (window.Width * scale, window.Height * scale);
    }

    /// <summary>Places and reveals a topmost window without activating it.</summary>
    public static void ShowAt(Window window, double x, double y)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // Only the position changes, with no resizing and no activation. Coordinates are rounded
        // to whole physical pixels.
        NativeMethods.SetWindowPos(handle, -1 /*HWND_TOPMOST*/,
            (int)Math.Round(x), (int)Math.Round(y), 0, 0,
            0x11 /*SWP_NOSIZE | SWP_NOACTIVATE*/);
        // Shows the window only when it is hidden. It was created with ShowActivated off, so
        // showing it does not take focus.
        if (!window.IsVisible) window.Show();
    }
}
