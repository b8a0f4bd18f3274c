namespace Galsaria.Shell;

using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// The program's icon in the notification area, drawn from <see cref="TrayGlyph.Shape"/>; a click
/// on it, with either button, is handed to <c>clicked</c> on the UI thread.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private const uint CallbackMessage = 0x8001; // WM_APP + 1
    private const int LeftButtonUp = 0x0202;
    private const int RightButtonUp = 0x0205;

    private readonly HwndSource _window = new(new HwndSourceParameters("Galsaria tray") { ParentWindow = NativeMethods.MessageOnly, WindowStyle = 0 });
    private readonly Action _clicked;
    private NativeMethods.NotifyIconData _data;

    public TrayIcon(string tip, Color color, Action clicked)
    {
        _clicked = clicked;
        _window.AddHook(WindowProcedure);
        _data = new NativeMethods.NotifyIconData
        {
            Size = (uint)Marshal.SizeOf<NativeMethods.NotifyIconData>(),
            Window = _window.Handle,
            Id = 1,
            Flags = NativeMethods.NifMessage | NativeMethods.NifIcon | NativeMethods.NifTip,
            CallbackMessage = CallbackMessage,
            Icon = IconOf(color, NativeMethods.GetSystemMetrics(NativeMethods.SmCxSmIcon)),
            Tip = tip,
            Info = "",
            InfoTitle = "",
        };
        NativeMethods.Shell_NotifyIconW(NativeMethods.NimAdd, ref _data);
    }

    public void Dispose()
    {
        NativeMethods.Shell_NotifyIconW(NativeMethods.NimDelete, ref _data);
        NativeMethods.DestroyIcon(_data.Icon);
        _window.Dispose();
    }

    private nint WindowProcedure(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        // The low word of lParam is the mouse message that happened over the icon.
        if (message == CallbackMessage && (int)(lParam & 0xFFFF) is LeftButtonUp or RightButtonUp)
        {
            handled = true;
            _clicked();
        }
        return 0;
    }

    /// <summary>The glyph in one colour on a square of <paramref name="size"/> pixels, as an icon handle.</summary>
    private static nint IconOf(Color color, int size)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.PushTransform(new ScaleTransform(size / 16.0, size / 16.0));
            context.DrawGeometry(new SolidColorBrush(color), null, TrayGlyph.Shape);
        }
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var pixels = new byte[size * size * 4];
        bitmap.CopyPixels(pixels, size * 4, 0);
        // The colour bitmap's alpha decides what shows; the mask, rows padded to 16 bits, stays clear.
        var info = new NativeMethods.IconInfo
        {
            IsIcon = true,
            Color = NativeMethods.CreateBitmap(size, size, 1, 32, pixels),
            Mask = NativeMethods.CreateBitmap(size, size, 1, 1, new byte[(size + 15) / 16 * 2 * size]),
        };
        var icon = NativeMethods.CreateIconIndirect(ref info);
        NativeMethods.DeleteObject(info.Color);
        NativeMethods.DeleteObject(info.Mask);
        return icon;
    }
}
