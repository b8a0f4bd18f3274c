using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Galsaria.Input;

/// <summary>The button flags of one raw mouse report.</summary>
internal readonly record struct MouseInput(ushort ButtonFlags)
{
    /// <summary>
    /// Only the down bits are in this mask, so a release-only or wheel-only report counts as not a
    /// press.
    /// </summary>
    private const ushort Downs = NativeMethods.RawMouseButtonLeftDown | NativeMethods.RawMouseButtonRightDown
                               | NativeMethods.RawMouseButtonMiddleDown | NativeMethods.RawMouseButtonButton4Down
                               | NativeMethods.RawMouseButtonButton5Down;

    /// <summary>True when Windows attached button or wheel state to the report.</summary>
    public bool IsButtonOrWheel => ButtonFlags != 0;

    /// <summary>True when a button was pressed rather than released.</summary>
    public bool IsPress => (ButtonFlags & Downs) != 0;
}

/// <summary>Background sink for raw mouse input.</summary>
internal sealed class MouseSink : IDisposable
{
    private readonly Action<MouseInput> _onMouse;

    /// <summary>
    /// A message-only window with no style bits. Registered as an input sink, it receives
    /// raw mouse input even while another application is in the foreground.
    /// </summary>
    private readonly HwndSource _window = new(new HwndSourceParameters("Galsaria input")
    {
        ParentWindow = NativeMethods.MessageOnly,
        WindowStyle = 0,
    });

    public MouseSink(Action<MouseInput> onMouse)
    {
        _onMouse = onMouse;
        // The hook is attached before registration, so the first WM_INPUT already has a handler.
        _window.AddHook(WindowProcedure);

        NativeMethods.RawInputDevice[] devices =
        [
            new()
            {
                UsagePage = NativeMethods.HidUsagePageGeneric,
                Usage = NativeMethods.HidUsageGenericMouse,
                Flags = NativeMethods.RidevInputSink,
                Target = _window.Handle,
            },
        ];

        NativeMethods.RegisterRawInputDevices(devices, (uint)devices.Length,
            (uint)Marshal.SizeOf<NativeMethods.RawInputDevice>());
    }

    public void Dispose() => _window.Dispose();

    private nint WindowProcedure(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message != NativeMethods.WmInput)
        {
            // Other messages are not marked handled, so they still reach default processing.
            return 0;
        }

        uint size = (uint)Marshal.SizeOf<NativeMethods.RawMouseInput>();
        // The buffer is shaped for a mouse report only. uint.MaxValue signals failure, and the
        // header type guards against reading a non-mouse report.
        uint read = NativeMethods.GetRawInputData(lParam, NativeMethods.RidInput, out NativeMethods.RawMouseInput raw,
            ref size, (uint)Marshal.SizeOf<NativeMethods.RawInputHeader>());

        if (read != uint.MaxValue && raw.Header.Type == NativeMethods.RimTypeMouse)
        {
            _onMouse(new MouseInput(raw.ButtonFlags));
        }

        return 0;
    }
}
