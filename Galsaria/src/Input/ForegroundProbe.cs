namespace Galsaria.Input;

using System;
using Galsaria.Chip;
using Galsaria.Core;

/// <summary>The window in front, read afresh on every call, from whichever thread asks.</summary>
internal sealed class ForegroundProbe : IForegroundProbe
{
    public (nint Window, nint ProcessId, string Executable, bool IsOwn, Rect? Anchor) Current()
    {
        nint window = NativeMethods.GetForegroundWindow();
        NativeMethods.GetWindowThreadProcessId(window, out uint process);
        // The bare file name, such as "notepad.exe", as the turn-off list names programs; empty
        // when the image cannot be read.
        string executable = System.IO.Path.GetFileName(NativeMethods.ProgramOf(process)) ?? "";
        return (window, (nint)process, executable, process == (uint)Environment.ProcessId, Anchor.Caret());
    }
}
