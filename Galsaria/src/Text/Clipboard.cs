using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Interop;
using System.Windows.Threading;
using Galsaria.Core;
using HwndSource = System.Windows.Interop.HwndSource;
using HwndSourceParameters = System.Windows.Interop.HwndSourceParameters;
using Thread = System.Threading.Thread;

namespace Galsaria.Text;

/// The system clipboard, as one owned object: it touches the clipboard only here,
/// and every attempt to open it is bounded in time.
///
/// It runs its own message-only window on its own STA thread. That window owns
/// what this object writes and answers Windows' requests to render text on demand.
internal sealed partial class SystemClipboard : IDisposable
{
    private const int WmRenderFormat = 0x0305;
    private const int WmRenderAllFormats = 0x0306;
    private const int WmDestroyClipboard = 0x0307;

    private const uint CfUnicodeText = 13;
    private const uint CfEnhMetafile = 14;
    private const uint GmemMoveable = 2;

    // Microsoft's documented formats: exclude a clipboard from clipboard-history
    // capture, monitoring applications, and cloud sync; vscode-editor-data
    // marks a VS Code copy.
    private static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(2);
    private static readonly uint ExcludeFromMonitors = Register("ExcludeClipboardContentFromMonitorProcessing");
    private static readonly uint CanIncludeInHistory = Register("CanIncludeInClipboardHistory");
    private static readonly uint CanUploadToCloud = Register("CanUploadToCloudClipboard");
    private static readonly uint VsCodeEditorData = Register("vscode-editor-data");

    // Chromium keeps custom web types as one serialized blob: the key/value
    // payload of the "Chromium Web Custom MIME Data Format" clipboard format.
    private static readonly uint ChromiumCustom = Register(ChromiumCustomData.FormatName);

    // Marks a claim made for a staged paste.
    private static readonly uint TransientPaste = Register("GalsariaTransientPaste");

    /// <summary>
    /// Predefined formats have no registered name for GetClipboardFormatNameW to return, so this
    /// table supplies their names.
    /// </summary>
    private static readonly Dictionary<uint, string> StandardNames = new()
    {
        [1] = "CF_TEXT", [2] = "CF_BITMAP", [3] = "CF_METAFILEPICT", [4] = "CF_SYLK", [5] = "CF_DIF",
        [6] = "CF_TIFF", [7] = "CF_OEMTEXT", [8] = "CF_DIB", [9] = "CF_PALETTE", [10] = "CF_PENDATA",
        [11] = "CF_RIFF", [12] = "CF_WAVE", [13] = "CF_UNICODETEXT", [14] = "CF_ENHMETAFILE",
        [15] = "CF_HDROP", [16] = "CF_LOCALE", [17] = "CF_DIBV5",
    };

    private readonly nint _owner;
    private readonly HwndSource _window;
    private readonly Dispatcher _thread;
    private readonly Lock _gate = new();
    /// <summary>
    /// Guarded by _gate. It is set inside the open clipboard by WriteForPaste, read by Render, and
    /// cleared on WM_DESTROYCLIPBOARD, all across two threads.
    /// </summary>
    private PendingPaste? _pending;

    public SystemClipboard()
    {
        HwndSource? window = null;
        Dispatcher? dispatcher = null;
        // Both are assigned on the side thread before ready.Set().
        using var ready = new ManualResetEventSlim();
        var side = new Thread(() =>
        {
            dispatcher = Dispatcher.CurrentDispatcher;
            window = new HwndSource(new HwndSourceParameters("Galsaria clipboard")
            {
                // Message-only (HWND_MESSAGE): never shown and never enumerated, hidden away from
                // the desktop and from other windows, and still enough for the clipboard client
                // messages handled in OnMessage.
                ParentWindow = NativeMethods.MessageOnly,
                WindowStyle = 0,
            });
            window.AddHook(OnMessage);
            ready.Set();
            // Pumps this thread's messages so OnMessage can answer render requests at any time.
            // Without this loop, readers of delayed text would get nothing.
            Dispatcher.Run();
        })
        {
            // A background thread, so the pump never keeps the process alive on exit.
            IsBackground = true,
            Name = "Clipboard",
            Priority = ThreadPriority.AboveNormal,
        };
        // HwndSource and the Dispatcher require an STA thread.
        side.SetApartmentState(ApartmentState.STA);
        side.Start();
        // Blocks until the window exists, so _owner is valid before any clipboard call.
        ready.Wait();

        _window = window!;
        _thread = dispatcher!;
        _owner = _window.Handle;
    }

    /// <summary>
    /// The system-wide counter that changes with every clipboard write by any process.
    /// </summary>
    public static uint Sequence => NativeMethods.GetClipboardSequenceNumber();

    public static TimeSpan Now => Stopwatch.GetElapsedTime(0);

    /// Whether the clipboard still holds this object's write made at that sequence number.
    public bool IsOwn(uint sequence) => Sequence == sequence && NativeMethods.GetClipboardOwner() == _owner;

    /// <summary>
    /// Under the gate, so the comparison never falls between a render's SetClipboardData and its
    /// Rendered call, which moves paste.Sequence.
    /// </summary>
    public bool IsOwn(PendingPaste paste) { lock (_gate) return IsOwn(paste.Sequence); }

    /// <summary>
    /// Returns null when the clipboard cannot be opened within OpenTimeout.
    /// </summary>
    public Copied Read() => Opened(() =>
    {
        var names = new List<string>();
        // Enumeration starts at 0 and also returns 0 at the end or on failure. It works only while
        // the clipboard is open.
        for (uint format = NativeMethods.EnumClipboardFormats(0); format != 0; format = NativeMethods.EnumClipboardFormats(format))
        {
            names.Add(Name(format));
        }

        // The sequence number is read while the clipboard is still open, so it matches the text
        // and names read.
        return new Copied(UnicodeText(), names, VsCodeMarker(), Sequence);
    });

    /// A copy of the clipboard as formats and raw bytes: memory formats are copied,
    /// an enhanced metafile is serialized, and formats held only as handles are skipped.
    public Snapshot Save() => Opened(() =>
    {
        var formats = new List<(uint Id, byte[] Data)>();
        for (uint format = NativeMethods.EnumClipboardFormats(0); format != 0; format = NativeMethods.EnumClipboardFormats(format))
        {
            // An enhanced metafile is a GDI handle, not global memory, so it is carried as
            // serialized bytes. Markers are dropped because Restore writes them afresh.
            var data = format == CfEnhMetafile ? MetafileBytes()
                : IsMemory(format) && !IsMarker(format) ? Bytes(format)
                : null;
            if (data != null)
            {
                formats.Add((format, data));
            }
        }

        return new Snapshot(formats, Sequence);
    });

    /// <summary>
    /// A restore is always marked transient. With ifStill it writes only if nobody changed the
    /// clipboard after that sequence number.
    /// </summary>
    public uint? Restore(Snapshot snapshot, uint? ifStill = null) => Write(snapshot.Formats, true, ifStill: ifStill);

    /// Writes the text as the clipboard's only format.
    public uint? Write(string text, bool isTransient, uint? ifStill = null) =>
        Write([(CfUnicodeText, Unicode(text))], isTransient, ifStill: ifStill);

    /// Claims the clipboard with text rendered on demand, so each request from the
    /// target can be answered and counted as it comes.
    public PendingPaste? WriteForPaste(string text, nint target, uint? ifStill = null)
    {
        var (processes, isChromium) = Inside(target);
        var paste = new PendingPaste(text, processes, isChromium);

        // The claim and the pending record are one transaction: a render can land the
        // instant the claim does, and must already find the record it belongs to.
        var sequence = Write([], true, () =>
        {
            lock (_gate) _pending = paste;

            // Text is announced for delayed rendering, followed by the transient marker.
            NativeMethods.SetClipboardData(CfUnicodeText, 0);
            // The marker has no content; Set still allocates one byte for it.
            Set(TransientPaste, []);
        }, ifStill);

        if (sequence == null)
        {
            return null;
        }

        // Records the sequence number of the claim, which IsOwn(paste) compares against.
        paste.Written(sequence.Value);
        return paste;
    }

    /// Empty, write the formats, run the announcement, and mark transient content so
    /// clipboard history, monitors, and cloud sync skip it.
    private uint? Write(IReadOnlyList<(uint Id, byte[] Data)> formats, bool isTransient, Action? announce = null, uint? ifStill = null)
    {
        var wrote = Opened(() =>
        {
            // The check runs with the clipboard already open, so no other writer can slip in
            // between it and EmptyClipboard.
            if (ifStill is { } expected && Sequence != expected)
            {
                return false; // someone else wrote since the expected sequence number
            }

            // EmptyClipboard makes the window that opened the clipboard, _owner, the new owner.
            NativeMethods.EmptyClipboard();
            foreach (var (format, data) in formats)
            {
                Set(format, data);
            }

            announce?.Invoke();
            if (isTransient)
            {
                Set(ExcludeFromMonitors, []);
                // Four zero bytes, a DWORD 0, meaning "no".
                Set(CanIncludeInHistory, BitConverter.GetBytes(0));
                Set(CanUploadToCloud, BitConverter.GetBytes(0));
            }

            return true;
        });

        // The write counts only if this object's window still owns the clipboard.
        var written = Sequence;
        // wrote is false on timeout or on an ifStill mismatch. The owner check after closing
        // catches another writer who claimed the clipboard right after us.
        return wrote && NativeMethods.GetClipboardOwner() == _owner ? written : null;
    }

    private nint OnMessage(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        switch (message)
        {
            case WmRenderFormat:
                // Marked handled so the message is not passed on to the default window procedure.
                handled = true;
                // wParam carries the requested format. The requester already holds the clipboard
                // open, so this path does not open or close it.
                Render((uint)wParam, false);
                break;

            case WmRenderAllFormats:
                // The owner window is going away: render the text so it outlives it.
                handled = true;
                // Here the owner must open the clipboard itself. If another program emptied it
                // meanwhile, the owner differs and nothing is rendered.
                if (NativeMethods.OpenClipboard(_owner))
                {
                    try
                    {
                        if (NativeMethods.GetClipboardOwner() == _owner)
                        {
                            // isLast: the text is placed even when this request would not count as
                            // a read.
                            Render(CfUnicodeText, true);
                        }
                    }
                    finally
                    {
                        NativeMethods.CloseClipboard();
                    }
                }

                break;

            // Ownership went elsewhere: the abandoned paste is over.
            case WmDestroyClipboard:
                lock (_gate) _pending = null;
                break;
        }

        return 0;
    }

    /// Fills a CF_UNICODETEXT request for the pending paste, if any. A request that
    /// does not count as the target's read is served only as the last render.
    private void Render(uint format, bool isLast)
    {
        PendingPaste? pending;
        // Takes a snapshot under the gate, then queries windows outside it.
        lock (_gate) pending = _pending;
        if (pending == null || format != CfUnicodeText)
        {
            return;
        }

        // During WM_RENDERFORMAT this is the requester's window, or 0 when the reader opened the
        // clipboard without one.
        var window = NativeMethods.GetOpenClipboardWindow();
        NativeMethods.GetWindowThreadProcessId(window, out var readerProcess);
        var reader = window == 0 ? PasteReader.NoWindow
            : pending.TargetProcesses.Contains(readerProcess) ? PasteReader.Target
            : PasteReader.Other;
        var counts = PasteRead.Counts(reader, pending.IsSent, pending.IsChromium);
        // A request that does not count gets no text, and the format stays unrendered for the
        // target's own request.
        if (!counts && !isLast)
        {
            return;
        }

        lock (_gate)
        {
            Set(format, Unicode(pending.Text));
            // Records the sequence number after this render's SetClipboardData, under the gate
            // together with the write.
            pending.Rendered(Sequence);
            if (counts && !isLast)
            {
                pending.Read();
            }
        }
    }

    /// Whether this window or one of its child windows has a Chromium window class.
    public static bool IsChromium(nint window) => Inside(window).Chromium;

    /// The processes owning a target window and its child windows, and whether any
    /// of them has a Chromium window class.
    private static (HashSet<uint> Processes, bool Chromium) Inside(nint window)
    {
        NativeMethods.GetWindowThreadProcessId(window, out var process);
        // A set, because the target and its children often share one process.
        var processes = new HashSet<uint> { process };
        var chromium = PasteRead.IsChromium(ClassOf(window));
        // Enumerates all descendants, not just direct children. The callback runs synchronously
        // here, so the captured locals are updated before the call returns.
        NativeMethods.EnumChildWindows(window, (child, _) =>
        {
            NativeMethods.GetWindowThreadProcessId(child, out var childProcess);
            processes.Add(childProcess);
            chromium |= PasteRead.IsChromium(ClassOf(child));
            return true;
        }, 0);

        return (processes, chromium);
    }

    private static string ClassOf(nint window)
    {
        var buffer = new char[256];
        var length = NativeMethods.GetClassNameW(window, buffer, buffer.Length);
        // GetClassNameW returns 0 on failure, which yields an empty name.
        return new string(buffer, 0, Math.Max(length, 0));
    }

    private static string? VsCodeMarker()
    {
        var direct = Bytes(VsCodeEditorData);
        if (direct != null)
        {
            // The data may end in NUL padding, which is trimmed.
            return Encoding.UTF8.GetString(direct).TrimEnd('\0');
        }

        var custom = Bytes(ChromiumCustom);
        return custom == null ? null : ChromiumCustomData.Parse(custom).GetValueOrDefault("vscode-editor-data");
    }

    /// <summary>
    /// UTF-16LE with the terminating NUL that CF_UNICODETEXT requires; "hi" becomes 6 bytes.
    /// </summary>
    private static byte[] Unicode(string text) => Encoding.Unicode.GetBytes(text + "\0");

    private T Opened<T>(Func<T> work)
    {
        var wait = Stopwatch.StartNew();
        // Opening fails while another window holds the clipboard. Polling every 5 ms up to 2 s
        // gives about 400 tries.
        while (!NativeMethods.OpenClipboard(_owner))
        {
            if (wait.Elapsed > OpenTimeout)
            {
                return default!; // The caller treats the absence as failure.
            }

            Thread.Sleep(5);
        }

        try
        {
            return work();
        }
        finally
        {
            NativeMethods.CloseClipboard();
        }
    }

    private static void Set(uint format, byte[] data)
    {
        if (format == CfEnhMetafile)
        {
            SetMetafile(data);
            return;
        }

        // At least one byte, so an empty marker still gets a real memory block.
        var handle = NativeMethods.GlobalAlloc(GmemMoveable, (UIntPtr)Math.Max(data.Length, 1));
        if (handle == 0)
        {
            // If allocation fails, the format is silently left out.
            return;
        }

        var pointer = NativeMethods.GlobalLock(handle);
        Marshal.Copy(data, 0, pointer, data.Length);
        NativeMethods.GlobalUnlock(handle);
        if (NativeMethods.SetClipboardData(format, handle) == 0)
        {
            NativeMethods.GlobalFree(handle); // On success the clipboard owns the memory.
        }
    }

    /// Rebuilds an enhanced metafile the clipboard owns from captured bytes.
    private static void SetMetafile(byte[] data)
    {
        // Returns 0 for bytes that are not a valid metafile, and then the format is skipped.
        var handle = NativeMethods.SetEnhMetaFileBits((uint)data.Length, data);
        if (handle != 0 && NativeMethods.SetClipboardData(CfEnhMetafile, handle) == 0)
        {
            NativeMethods.DeleteEnhMetaFile(handle);
        }
    }

    /// An enhanced metafile re-materialized as its serialized bytes.
    private static byte[]? MetafileBytes()
    {
        var handle = NativeMethods.GetClipboardData(CfEnhMetafile);
        // With a null buffer the call returns the size needed.
        var size = handle == 0 ? 0u : NativeMethods.GetEnhMetaFileBits(handle, 0, null);
        if (size == 0)
        {
            return null;
        }

        var buffer = new byte[size];
        // Anything but a full copy counts as no data.
        return NativeMethods.GetEnhMetaFileBits(handle, size, buffer) == size ? buffer : null;
    }

    private static byte[]? Bytes(uint format)
    {
        // The handle stays owned by the clipboard; it is only read here, never freed.
        var handle = NativeMethods.GetClipboardData(format);
        if (handle == 0)
        {
            return null;
        }

        var pointer = NativeMethods.GlobalLock(handle);
        if (pointer == 0)
        {
            return null;
        }

        try
        {
            // GlobalSize can exceed what the writer stored, so the copy may carry trailing
            // padding.
            var size = (int)NativeMethods.GlobalSize(handle);
            var data = new byte[size];
            Marshal.Copy(pointer, data, 0, size);
            return data;
        }
        finally
        {
            NativeMethods.GlobalUnlock(handle);
        }
    }

    private static string? UnicodeText()
    {
        var data = Bytes(CfUnicodeText);
        if (data == null)
        {
            return null;
        }

        var text = Encoding.Unicode.GetString(data);
        // Cuts at the first NUL. Anything after it is padding, not text.
        var end = text.IndexOf('\0');
        return end < 0 ? text : text[..end];
    }

    /// Formats whose bytes are memory the clipboard owns and may be carried.
    private static bool IsMemory(uint format) => format switch
    {
        >= 0x0200 and <= 0x03FF => false, // private and GDI-object ranges
        >= 2 and <= 3 or 9 or 14 => false, // bitmap, metafile picture, palette, enhanced metafile
        128 or 130 or 131 or 142 => false, // owner display and display formats
        _ => true,
    };

    /// Markers are written afresh with each write and never carried in a snapshot.
    private static bool IsMarker(uint format) =>
        format == ExcludeFromMonitors || format == CanIncludeInHistory || format == CanUploadToCloud || format == TransientPaste;

    private static string Name(uint format)
    {
        if (StandardNames.TryGetValue(format, out var name))
        {
            return name;
        }

        var buffer = new char[256];
        var length = NativeMethods.GetClipboardFormatNameW(format, buffer, buffer.Length);
        // An unnamed, unlisted format prints as hex; 130 becomes "0x0082".
        return length > 0 ? new string(buffer, 0, length) : $"0x{format:X4}";
    }

    /// <summary>
    /// The same name yields the same id in every process, which is how these markers are recognized
    /// across programs.
    /// </summary>
    private static uint Register(string name) => NativeMethods.RegisterClipboardFormatW(name);
}

/// The clipboard's copy: formats in enumeration order, data exactly as read.
internal sealed record Snapshot(IReadOnlyList<(uint Id, byte[] Data)> Formats, uint Sequence);
