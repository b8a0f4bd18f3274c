using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Media;

namespace Galsaria.Settings;

/// <summary>
/// One running program: its file name, the name it is shown under, and its full path.
/// </summary>
internal sealed record RunningApp(string Executable, string Name, string Path);

/// <summary>
/// The programs that have a window a person could switch to, one entry per program file, sorted by name. The application
/// frame host is left out.
/// </summary>
internal static class RunningApps
{
    private static readonly string[] ShellClasses = ["Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd"];
    private const string FrameHost = "ApplicationFrameHost.exe";
    private const uint GwOwner = 4;
    private const int GwlExStyle = -20;
    private const int WsExToolWindow = 0x80;
    private const uint DwmaCloaked = 14;

    public static IReadOnlyList<RunningApp> Now()
    {
        // The helper's own windows never put it in the list.
        uint own = (uint)Environment.ProcessId;
        // A set, so a process with many windows counts once.
        HashSet<uint> processes = [];
        NativeMethods.EnumWindows((window, lParam) =>
        {
            _ = NativeMethods.GetWindowThreadProcessId(window, out uint process);
            if (process != own && IsAppWindow(window)) _ = processes.Add(process);
            return true;
        }, 0);
        List<RunningApp> appsFound = [];
        // Processes whose program path can't be read are dropped. Copies of one file name at
        // different paths become a single entry, keeping whichever path comes first.
        appsFound.AddRange(processes.Select(NativeMethods.ProgramOf).OfType<string>()
            .Where(path => !string.Equals(Path.GetFileName(path), FrameHost, StringComparison.OrdinalIgnoreCase))
            .DistinctBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).Select(path => new RunningApp(Path.GetFileName(path), NameOf(path), path))
            .OrderBy(app => app.Name, StringComparer.CurrentCultureIgnoreCase));

        // A snapshot: EnumWindows fires its callback synchronously, so the scan completes before the list is returned.
        return new ReadOnlyCollection<RunningApp>(appsFound);
    }

    /// <summary>
    /// The program's own file description, or its file name without the extension where it has none or the description is
    /// only the file's name.
    /// </summary>
    public static string NameOf(string path)
    {
        try
        {
            string? description = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileDescription;
            if (description is { Length: > 0 } && !string.IsNullOrWhiteSpace(description) &&
                !string.Equals(description.Trim(), Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)) return description.Trim();
        }
        catch (Exception error) when (error is FileNotFoundException or UnauthorizedAccessException or IOException) { }

        return Path.GetFileNameWithoutExtension(path);
    }

    /// <summary>The full path of a running process whose file is the given executable, or null where none is running.</summary>
    public static string PathOf(string executable)
    {
        string process = Path.GetFileNameWithoutExtension(executable);
        // The lookup takes the name without its extension, so each match is checked against the
        // full file name. Every Process is disposed, including the one that matches.
        string? found = null;
        foreach (System.Diagnostics.Process instance in System.Diagnostics.Process.GetProcessesByName(process))
        {
            using (instance) if (found is null && NativeMethods.ProgramOf((uint)instance.Id) is { } path &&
                string.Equals(Path.GetFileName(path), executable, StringComparison.OrdinalIgnoreCase)) found = path;
        }

        return found!;
    }

    /// <summary>
    /// The icon associated with a program's file, at 32 by 32, cached against its path.
    /// </summary>
    public static ImageSource IconOf(string path)
    {
        // A cached miss also returns null, without another attempt.
        if (Icons.TryGetValue(path, out ImageSource? icon)) return icon!;
        ImageSource? found = null;
        try
        {
            using var shell = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (shell is not null)
            {
                found = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    shell.Handle, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromWidthAndHeight(32, 32));
                // Once frozen, the image can't change and can be used from any thread.
                found.Freeze();
            }
        }
        catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException or Win32Exception) { }
        Icons[path] = found; // caches a miss too: a list repaints, so it shouldn't cost a file-open and an extraction each repaint
        return found!;
    }

    // A window a person could switch to: visible, not owned by another window, not a tool window, with a title, and not one
    // of the shell's own desktop or taskbar windows.
    private static bool IsAppWindow(nint window)
    {
        if (!NativeMethods.IsWindowVisible(window) ||
            NativeMethods.GetWindow(window, GwOwner) != 0 ||
            (NativeMethods.GetWindowLongPtr(window, GwlExStyle) & WsExToolWindow) != 0 ||
            NativeMethods.GetWindowTextLengthW(window) == 0 ||
            Array.Exists(ShellClasses, shell => shell == NativeMethods.ClassOf(window))) return false;

        // A cloaked window is not one a person could land in; where the attribute cannot be read, the window counts.
        return NativeMethods.DwmGetWindowAttribute(window, DwmaCloaked, out int cloaked, sizeof(int)) != 0 || cloaked == 0;
    }

    // keyed by path: one program is one icon in every row it is pointed at.
    private static readonly Dictionary<string, ImageSource?> Icons = new(StringComparer.OrdinalIgnoreCase);
}
