using System.Runtime.InteropServices;

namespace Galsaria.Chip;

/// <summary>
/// Where the chip goes: at the text insertion point when there is one, otherwise
/// the pointer.
/// </summary>
internal static class Anchor
{
    /// <summary>
    /// The pointer fallback is a zero-size rectangle at the cursor.
    /// </summary>
    public static Core.Rect Selection() => Caret() ?? Pointer();

    /// <summary>The foreground window's text caret in screen pixels, or null when there is none.</summary>
    public static Core.Rect? Caret()
    {
        uint thread = NativeMethods.GetWindowThreadProcessId(NativeMethods.GetForegroundWindow(), out _);
        NativeMethods.GuiThreadInfo info = new() { Size = (uint)Marshal.SizeOf<NativeMethods.GuiThreadInfo>() };

        // Thread is 0 when there is no foreground window. A zero Caret handle means that thread
        // shows no caret.
        if (thread == 0 || !NativeMethods.GetGUIThreadInfo(thread, ref info) || info.Caret == nint.Zero)
        {
            return null;
        }

        // CaretRect is in client coordinates of info.Caret. Client (10,20)-(12,38) with the client
        // origin at screen (500,300) gives Rect(510,320,2,18).
        NativeMethods.NativePoint topLeft = new() { X = info.CaretRect.Left, Y = info.CaretRect.Top };
        NativeMethods.NativePoint bottomRight = new() { X = info.CaretRect.Right, Y = info.CaretRect.Bottom };

        return NativeMethods.ClientToScreen(info.Caret, ref topLeft) && NativeMethods.ClientToScreen(info.Caret, ref bottomRight)
            ? new Core.Rect(topLeft.X, topLeft.Y, bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y)
            : null;
    }

    /// <summary>The work area around a point and that monitor's scale against 96 DPI.</summary>
    public static (Core.Rect Work, double Scale) Screen(Core.Rect around)
        => Work(NativeMethods.MonitorFromPoint(new() { X = (int)around.X, Y = (int)around.Y },
            NativeMethods.MonitorDefaultToNearest));

    /// <summary>The work area and scale of the monitor a window is on.</summary>
    public static (Core.Rect Work, double Scale) ScreenOf(nint window)
        => Work(NativeMethods.MonitorFromWindow(window, NativeMethods.MonitorDefaultToNearest));

    /// <summary>
    /// The casts in Screen truncate fractional coordinates toward zero before the monitor lookup.
    /// </summary>
    private static (Core.Rect Work, double Scale) Work(nint monitor)
    {
        NativeMethods.MonitorInfo info = new() { Size = (uint)Marshal.SizeOf<NativeMethods.MonitorInfo>() };
        NativeMethods.GetMonitorInfoW(monitor, ref info);

        NativeMethods.NativeRect area = info.Work;
        // 144 DPI gives a scale of 1.5; if the query fails, the scale is 1.
        double scale = NativeMethods.GetDpiForMonitor(monitor, NativeMethods.MdtEffectiveDpi, out uint dpiX, out _) == 0
            ? dpiX / 96d
            : 1d;

        return (new Core.Rect(area.Left, area.Top, area.Right - area.Left, area.Bottom - area.Top), scale);
    }

    private static Core.Rect Pointer()
    {
        NativeMethods.GetCursorPos(out NativeMethods.NativePoint point);
        return new Core.Rect(point.X, point.Y, 0, 0);
    }
}
