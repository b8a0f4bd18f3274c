/*
 * Declares the Win32 functions, structures and constants the program calls through P/Invoke, plus
 * two wrappers that turn buffer-filling calls into strings. Each struct copies its native layout
 * field by field, so field order, widths and padding are what native code reads, and changing any
 * of them breaks every call that passes the struct. Structs that open with a Size field need it
 * set to Marshal.SizeOf of the struct before the call. Most functions report failure through a
 * zero handle, a false BOOL or a nonzero HRESULT rather than by throwing.
 */
using System.Runtime.InteropServices;

namespace Galsaria;

/// <summary>The Win32 calls, structures and constants the program uses, with their native layouts.</summary>
internal static class NativeMethods
{
    /// <summary>
    /// Used as the parent of a window that only receives messages and never shows; nint keeps it
    /// pointer-sized in both 32-bit and 64-bit processes.
    /// </summary>
    public const nint MessageOnly = -3; // HWND_MESSAGE
    public const uint MonitorDefaultToNearest = 2;
    public const int MdtEffectiveDpi = 0;
    /// <summary>
    /// Carries a raw input handle in lParam, which GetRawInputData turns into a RawMouseInput.
    /// </summary>
    public const int WmInput = 0x00FF;
    /// <summary>
    /// Broadcast after a system parameter changes, including a sticky keys change made with
    /// SystemParametersInfoW.
    /// </summary>
    public const int WmSettingChange = 0x001A;
    /// <summary>
    /// Read and write the StickyKeysState struct through SystemParametersInfoW.
    /// </summary>
    public const uint SpiGetStickyKeys = 0x003A;
    public const uint SpiSetStickyKeys = 0x003B;
    /// <summary>
    /// Together with the next constant, selects mice in a RawInputDevice registration.
    /// </summary>
    public const ushort HidUsagePageGeneric = 0x01;
    public const ushort HidUsageGenericMouse = 0x02;
    /// <summary>
    /// Delivers input even while the program is not in front; a registration with this flag must
    /// name a Target window.
    /// </summary>
    public const uint RidevInputSink = 0x0100;
    /// <summary>
    /// Makes GetRawInputData copy the whole report, header and mouse data, not the header alone.
    /// </summary>
    public const uint RidInput = 0x10000003;
    /// <summary>
    /// Compared with RawInputHeader.Type to tell mouse reports from other devices.
    /// </summary>
    public const uint RimTypeMouse = 0;
    /// <summary>
    /// Down bits in RawMouseInput.ButtonFlags; each button's up bit is the next bit above its down
    /// bit.
    /// </summary>
    public const ushort RawMouseButtonLeftDown = 0x0001;
    public const ushort RawMouseButtonRightDown = 0x0004;
    public const ushort RawMouseButtonMiddleDown = 0x0010;
    public const ushort RawMouseButtonButton4Down = 0x0040;
    public const ushort RawMouseButtonButton5Down = 0x0100;
    /// <summary>
    /// Selects the Keyboard member of Input.Data for SendInput.
    /// </summary>
    public const uint InputKeyboard = 1;
    public const uint KeyEventKeyUp = 0x0002;
    /// <summary>
    /// Bit in CursorInfo.Flags that is set while the cursor is visible.
    /// </summary>
    public const uint CursorShowing = 0x0001;
    public const uint GuiCaretBlinking = 0x0001;
    /// <summary>
    /// These four give the box holding all monitors; its origin is negative when a monitor sits
    /// left of or above the primary one.
    /// </summary>
    public const int SmXVirtualScreen = 76;
    public const int SmYVirtualScreen = 77;
    public const int SmCxVirtualScreen = 78;
    public const int SmCyVirtualScreen = 79;
    /// <summary>
    /// Enough access for QueryFullProcessImageNameW, and granted for more processes than full query
    /// access.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;

    /// <summary>
    /// The delegate passed to SetWindowsHookExW must stay reachable for as long as the hook is
    /// installed, or the collector frees it and the next native call into it crashes.
    /// </summary>
    public delegate nint HookProc(int code, nint wParam, nint lParam);

    /// <summary>
    /// Returning false stops the enumeration early.
    /// </summary>
    public delegate bool EnumWindowsProc(nint window, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    public struct NativePoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Right and Bottom lie one past the last pixel, so width is Right minus Left.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>GUITHREADINFO.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GuiThreadInfo
    {
        /// <summary>
        /// Must be set to the struct's size before GetGUIThreadInfo, or the call fails.
        /// </summary>
        public uint Size;
        public uint Flags;
        public nint Active;
        public nint Focus;
        public nint Capture;
        public nint MenuOwner;
        public nint MoveSize;
        public nint Caret;
        /// <summary>
        /// Relative to the client area of the Caret window, so it needs ClientToScreen before being
        /// compared with screen positions.
        /// </summary>
        public NativeRect CaretRect;
    }

    /// <summary>MONITORINFO.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MonitorInfo
    {
        public uint Size;
        /// <summary>
        /// Both rectangles are in virtual-screen coordinates; Work leaves out the taskbar and
        /// docked bars.
        /// </summary>
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    /// <summary>CURSORINFO.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CursorInfo
    {
        public uint Size;
        public uint Flags;
        public nint Cursor;
        /// <summary>
        /// In screen coordinates, like GetCursorPos.
        /// </summary>
        public NativePoint Position;
    }

    /// <summary>KBDLLHOOKSTRUCT.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KbdLlHookStruct
    {
        /// <summary>
        /// A low-level keyboard hook's lParam points at this struct, which has to be read with
        /// Marshal.PtrToStructure.
        /// </summary>
        public uint VirtualKey;
        public uint ScanCode;
        /// <summary>
        /// Holds the extended-key, injected and key-up bits of the event.
        /// </summary>
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    /// <summary>STICKYKEYS.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct StickyKeysState
    {
        /// <summary>
        /// STICKYKEYS has only these two fields, so Size is eight bytes.
        /// </summary>
        public uint Size;
        public uint Flags;
    }

    /// <summary>RAWINPUTDEVICE.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RawInputDevice
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        /// <summary>
        /// Zero means input follows the keyboard focus, which RidevInputSink does not allow.
        /// </summary>
        public nint Target;
    }

    /// <summary>RAWINPUTHEADER.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RawInputHeader
    {
        /// <summary>
        /// RimTypeMouse here means the fields after the header hold mouse data.
        /// </summary>
        public uint Type;
        public uint Size;
        public nint Device;
        /// <summary>
        /// Because Device and WParam are pointer-sized, the header is 24 bytes in a 64-bit process
        /// and 16 in a 32-bit one.
        /// </summary>
        public nint WParam;
    }

    /// <summary>RAWINPUT holding a RAWMOUSE: the button fields sit in a union aligned to four bytes.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RawMouseInput
    {
        public RawInputHeader Header;
        public ushort Flags;
        /// <summary>
        /// Keeps ButtonFlags at its native offset; without it every later field shifts by two bytes
        /// and reads the wrong data.
        /// </summary>
        private ushort _alignment;
        public ushort ButtonFlags;
        /// <summary>
        /// Holds the wheel delta, as a signed short, when ButtonFlags reports wheel movement.
        /// </summary>
        public ushort ButtonData;
        public uint RawButtons;
        /// <summary>
        /// Relative motion unless Flags marks the report as absolute.
        /// </summary>
        public int LastX;
        public int LastY;
        public uint ExtraInformation;
    }

    /// <summary>INPUT: the type, then the union sized by its largest member, MOUSEINPUT.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Input
    {
        public uint Type;
        public InputUnion Data;
    }

    /// <summary>
    /// Both members start at offset zero, as in the native union, so the struct's size is that of
    /// its largest member.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        /// <summary>
        /// MouseInput is the larger member, and it sets Input's size; SendInput rejects a size
        /// argument that differs from Marshal.SizeOf of Input.
        /// </summary>
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeybdInput Keyboard;
    }

    /// <summary>MOUSEINPUT.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MouseInput
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    /// <summary>KEYBDINPUT.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KeybdInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        /// <summary>
        /// Set to KeyEventKeyUp for a release; a full key press is a down input followed by an up
        /// input.
        /// </summary>
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    /// <summary>The window's class name, empty when it cannot be read.</summary>
    public static string ClassOf(nint window)
    {
        // Class names are at most 256 characters including the terminator, so this buffer holds
        // any name.
        var buffer = new char[256];
        var length = GetClassNameW(window, buffer, buffer.Length);
        // GetClassNameW returns the copied length without the terminator, or zero on failure;
        // Math.Max turns any negative value into an empty string.
        return new string(buffer, 0, Math.Max(length, 0));
    }

    /// <summary>The full path of the process's image, or null when it cannot be read.</summary>
    public static string? ProgramOf(uint process)
    {
        // Returns zero when the process has exited or refuses this access, and both cases give
        // null.
        var handle = OpenProcess(ProcessQueryLimitedInformation, false, process);
        if (handle == 0)
        {
            return null;
        }

        try
        {
            // A path longer than the buffer makes the query fail, and that also gives null.
            var buffer = new char[1024];
            // On input this is the buffer's capacity; on success it is the number of characters
            // written, without the terminator.
            var size = (uint)buffer.Length;
            return QueryFullProcessImageNameW(handle, 0, buffer, ref size) ? new string(buffer, 0, (int)size) : null;
        }
        finally
        {
            // Runs on every path after a successful open, including when the query throws.
            CloseHandle(handle);
        }
    }

    // user32: windows

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    /// <summary>
    /// Returns the thread id and writes the process id, the value ProgramOf takes.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint window, out uint process);

    /// <summary>
    /// A thread of zero asks about the foreground thread; Size must be set first.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool GetGUIThreadInfo(uint thread, ref GuiThreadInfo info);

    /// <summary>
    /// Rewrites the point in place from client to screen coordinates.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool ClientToScreen(nint window, ref NativePoint point);

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out NativePoint point);

    /// <summary>
    /// Fails unless Size is set first.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool GetCursorInfo(ref CursorInfo info);

    /// <summary>
    /// When the cursor is not confined, this gives the screen's bounds.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool GetClipCursor(out NativeRect rect);

    /// <summary>
    /// On current Windows this box includes the invisible resize borders, so it is larger than the
    /// visible frame that DwmGetWindowAttribute can report.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint window, out NativeRect rect);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int index);

    /// <summary>
    /// With MonitorDefaultToNearest this always returns a monitor, even for a point outside every
    /// screen.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint MonitorFromPoint(NativePoint point, uint flags);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromWindow(nint window, uint flags);

    /// <summary>
    /// Info.Size must be set first.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfo info);

    /// <summary>
    /// These exports exist only in 64-bit user32, so these two calls need a 64-bit process.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    public static extern nint GetWindowLongPtr(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    public static extern nint SetWindowLongPtr(nint window, int index, nint value);

    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// Returns the deepest visible child under the point, which GetAncestor can walk up to its
    /// top-level window.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint WindowFromPoint(NativePoint point);

    [DllImport("user32.dll")]
    public static extern nint GetAncestor(nint window, uint flags);

    [DllImport("user32.dll")]
    public static extern nint GetWindow(nint window, uint command);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowTextLengthW(nint window);

    /// <summary>
    /// The size counts the terminator; longer names are cut to fit.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClassNameW(nint window, [Out] char[] name, int size);

    /// <summary>
    /// Calls back synchronously, so the delegate only needs to outlive this call.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    /// <summary>
    /// Visits grandchildren and all deeper descendants too, not only direct children.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool EnumChildWindows(nint parent, EnumWindowsProc callback, nint lParam);

    // user32: input

    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int virtualKey);

    /// <summary>
    /// Returns how many inputs were inserted; a smaller count than requested means the system
    /// blocked them.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint SendInput(uint count, Input[] inputs, int size);

    /// <summary>
    /// For a low-level hook, module is this process's module and thread is zero, and the installing
    /// thread must pump messages or the hook stalls input.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint SetWindowsHookExW(int hook, HookProc procedure, nint module, uint thread);

    [DllImport("user32.dll")]
    public static extern bool UnhookWindowsHookEx(nint hook);

    /// <summary>
    /// Passes the event on to the next hook; returning without it swallows the event.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    /// <summary>
    /// Size is Marshal.SizeOf of RawInputDevice.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool RegisterRawInputDevices(RawInputDevice[] devices, uint count, uint size);

    /// <summary>
    /// Input is the lParam of WmInput and headerSize is the size of RawInputHeader; the call
    /// returns the bytes copied, or uint.MaxValue on error.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetRawInputData(nint input, uint command, out RawMouseInput data, ref uint size, uint headerSize);

    /// <summary>
    /// The last argument decides whether the change is saved and broadcast as WmSettingChange.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool SystemParametersInfoW(uint action, uint parameter, ref StickyKeysState value, uint update);

    // user32: clipboard

    [DllImport("user32.dll")]
    public static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll")]
    public static extern nint GetClipboardOwner();

    /// <summary>
    /// Zero when nothing has the clipboard open, or when it was opened without an owner window.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint GetOpenClipboardWindow();

    /// <summary>
    /// Fails while another window has the clipboard open; each success must be matched by
    /// CloseClipboard.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool OpenClipboard(nint owner);

    [DllImport("user32.dll")]
    public static extern bool CloseClipboard();

    /// <summary>
    /// Needs the clipboard open, and makes the opener its owner.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool EmptyClipboard();

    /// <summary>
    /// Starts from format zero and returns the next format each time, ending with zero; the
    /// clipboard must be open.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint EnumClipboardFormats(uint format);

    /// <summary>
    /// The handle stays owned by the clipboard and must not be freed.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint GetClipboardData(uint format);

    /// <summary>
    /// On success the system owns the memory; on failure the caller still owns it and must free it
    /// with GlobalFree.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint SetClipboardData(uint format, nint data);

    /// <summary>
    /// Fails for the predefined formats, which have no registered name.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClipboardFormatNameW(uint format, [Out] char[] name, int size);

    /// <summary>
    /// The same name gives the same format id in every process.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern uint RegisterClipboardFormatW(string name);

    // kernel32

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandleW(string? name);

    [DllImport("kernel32.dll")]
    public static extern nint GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll")]
    public static extern nint GlobalFree(nint memory);

    /// <summary>
    /// The pointer stays valid only until the matching GlobalUnlock.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll")]
    public static extern bool GlobalUnlock(nint memory);

    /// <summary>
    /// Can be larger than the size that was allocated.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern nuint GlobalSize(nint memory);

    [DllImport("kernel32.dll")]
    private static extern nint OpenProcess(uint access, bool inherit, uint process);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(nint process, uint flags, [Out] char[] name, ref uint size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    // gdi32, shcore, dwmapi, shell32

    [DllImport("gdi32.dll")]
    public static extern nint SetEnhMetaFileBits(uint size, byte[] data);

    /// <summary>
    /// With a null buffer this returns the size needed, so reading takes two calls.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern uint GetEnhMetaFileBits(nint metafile, uint size, [Out] byte[]? data);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteEnhMetaFile(nint metafile);

    /// <summary>
    /// Returns an HRESULT, zero on success; 96 dots per inch is the unscaled value.
    /// </summary>
    [DllImport("shcore.dll")]
    public static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);

    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint window, uint attribute, out int value, uint size);

    /// <summary>
    /// Returns an HRESULT; size is the byte size of the value.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(nint window, uint attribute, ref uint value, uint size);

    [DllImport("shell32.dll")]
    public static extern int SHQueryUserNotificationState(out int state);

    // The tray icon and the idle reading of the updates.

    public const uint NimAdd = 0;
    public const uint NimDelete = 2;
    /// <summary>
    /// These flags mark which NotifyIconData fields the shell reads.
    /// </summary>
    public const uint NifMessage = 0x1;
    public const uint NifIcon = 0x2;
    public const uint NifTip = 0x4;
    /// <summary>
    /// The small icon width, the size the tray draws.
    /// </summary>
    public const int SmCxSmIcon = 49;

    /// <summary>
    /// With the Unicode char set, each ByValTStr field is an inline UTF-16 array of exactly its
    /// SizeConst characters, which fixes the struct's size; Size must be Marshal.SizeOf of it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NotifyIconData
    {
        public uint Size;
        public nint Window;
        public uint Id;
        public uint Flags;
        public uint CallbackMessage;
        public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Tip;
        public uint State;
        public uint StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Info;
        /// <summary>
        /// One native union: a balloon timeout or the interface version, depending on the message.
        /// </summary>
        public uint TimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string InfoTitle;
        public uint InfoFlags;
        public Guid Item;
        public nint BalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IconInfo
    {
        /// <summary>
        /// A bool field marshals as a four-byte BOOL, which matches the native field.
        /// </summary>
        public bool IsIcon;
        public uint HotspotX;
        public uint HotspotY;
        /// <summary>
        /// CreateIconIndirect copies both bitmaps, so the caller still deletes them with
        /// DeleteObject afterwards.
        /// </summary>
        public nint Mask;
        public nint Color;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LastInputInfo
    {
        public uint Size;
        /// <summary>
        /// A millisecond tick count that wraps around, so elapsed time is found by unsigned
        /// subtraction from the current tick count.
        /// </summary>
        public uint Time;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern bool Shell_NotifyIconW(uint message, ref NotifyIconData data);

    /// <summary>
    /// Every icon it creates needs a DestroyIcon.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint CreateIconIndirect(ref IconInfo info);

    [DllImport("user32.dll")]
    public static extern bool DestroyIcon(nint icon);

    /// <summary>
    /// Each row in bits must be padded to a two-byte boundary.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint CreateBitmap(int width, int height, uint planes, uint bitsPerPixel, byte[] bits);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(nint gdiObject);

    [DllImport("user32.dll")]
    public static extern bool GetLastInputInfo(ref LastInputInfo info);
}
