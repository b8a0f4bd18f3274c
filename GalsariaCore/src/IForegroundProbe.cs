namespace Galsaria.Core;

/// <summary>
/// The foreground window's handle and process id, its program's file name such as "notepad.exe",
/// whether the window is Galsaria's own, and the caret anchor, or null.
/// </summary>
public interface IForegroundProbe
{
    (nint Window, nint ProcessId, string Executable, bool IsOwn, Rect? Anchor) Current();
}
