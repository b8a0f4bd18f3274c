using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Automation;

using Galsaria.Core;

using Thread = System.Threading.Thread;

namespace Galsaria.Text;

/// Reads the focused element through UI Automation, for targets the window's class cannot
/// describe: Chromium fields and other web views, where the platform reports the browser rather
/// than the control inside it. Each read runs on a thread of its own in a multithreaded
/// apartment, and only one read runs at a time.
internal sealed class TargetProbe : ITargetProbe
{
    private int _reading;

    /// <summary>The foreground window as the gate judges it: its boxes, pointer, caret, class and program.</summary>
    public WindowFacts Window()
    {
        var window = NativeMethods.GetForegroundWindow();
        NativeMethods.GetWindowRect(window, out var bounds);
        NativeMethods.MonitorInfo monitor = new() { Size = (uint)Marshal.SizeOf<NativeMethods.MonitorInfo>() };
        NativeMethods.GetMonitorInfoW(NativeMethods.MonitorFromWindow(window, NativeMethods.MonitorDefaultToNearest), ref monitor);

        int left = NativeMethods.GetSystemMetrics(NativeMethods.SmXVirtualScreen);
        int top = NativeMethods.GetSystemMetrics(NativeMethods.SmYVirtualScreen);
        var screen = new PixelBox(left, top,
            left + NativeMethods.GetSystemMetrics(NativeMethods.SmCxVirtualScreen),
            top + NativeMethods.GetSystemMetrics(NativeMethods.SmCyVirtualScreen));

        NativeMethods.CursorInfo cursor = new() { Size = (uint)Marshal.SizeOf<NativeMethods.CursorInfo>() };
        var showsCursor = NativeMethods.GetCursorInfo(ref cursor) && (cursor.Flags & NativeMethods.CursorShowing) != 0;
        // A failed read leaves an empty clip, which holds nothing.
        NativeMethods.GetClipCursor(out var clip);

        uint thread = NativeMethods.GetWindowThreadProcessId(window, out uint process);
        NativeMethods.GuiThreadInfo gui = new() { Size = (uint)Marshal.SizeOf<NativeMethods.GuiThreadInfo>() };
        var showsCaret = thread != 0 && NativeMethods.GetGUIThreadInfo(thread, ref gui)
            && gui.Caret != 0 && (gui.Flags & NativeMethods.GuiCaretBlinking) != 0;

        // A failed query leaves zero, which is NotificationState.Unknown.
        NativeMethods.SHQueryUserNotificationState(out int notification);

        return new WindowFacts((NotificationState)notification, Box(bounds), Box(monitor.Monitor), screen,
            showsCursor, Box(clip), showsCaret, NativeMethods.ClassOf(window),
            Path.GetFileName(NativeMethods.ProgramOf(process)) ?? "");
    }

    public Task<FocusFacts?> Focus()
    {
        // Sets and tests in one step, so two callers can never both start a read.
        if (Interlocked.Exchange(ref _reading, 1) == 1)
        {
            return Task.FromResult<FocusFacts?>(null); // A previous read is stuck: do not pile threads up behind it.
        }

        // Continuations run off the probe thread, so callers' code never runs on it.
        var answer = new TaskCompletionSource<FocusFacts?>(TaskCreationOptions.RunContinuationsAsynchronously);

        var read = new Thread(() =>
        {
            FocusFacts? facts = null;
            try
            {
                facts = Read();
            }
            catch (Exception)
            {
                // Any UI Automation failure reads as "no facts".
                facts = null;
            }

            // Cleared before SetResult, so a continuation that calls Focus again can start a new
            // read.
            Volatile.Write(ref _reading, 0);
            answer.SetResult(facts);
        })
        {
            // A background thread, so a hung read does not keep the process alive.
            IsBackground = true,
            Name = "Focus probe"
        };

        // UI Automation client calls are made from the MTA, so they do not rely on this thread
        // pumping messages.
        read.SetApartmentState(ApartmentState.MTA);

        read.Start();

        return answer.Task;
    }

    private static FocusFacts? Read()
    {
        var element = AutomationElement.FocusedElement;
        if (element == null)
        {
            return null;
        }

        var type = element.Current.ControlType;

        // An element without the property returns a non-bool value, which counts as false.
        var hasText = element.GetCurrentPropertyValue(AutomationElement.IsTextPatternAvailableProperty) is bool available && available;

        // With ignoreDefaultValue, an unsupported pattern yields NotSupported, so null here means
        // unknown, not writable.
        var readOnly = element.GetCurrentPropertyValue(ValuePattern.IsReadOnlyProperty, true) as bool?;

        return new FocusFacts(type?.Id ?? 0, hasText, readOnly);
    }

    private static PixelBox Box(NativeMethods.NativeRect rect) => new(rect.Left, rect.Top, rect.Right, rect.Bottom);
}
