namespace Galsaria.Core;

/// <summary>
/// Recognises terminal windows.
/// </summary>
public static class Terminals
{
    /// <summary>
    /// Window classes of console hosts.
    /// </summary>
    private static readonly string[] Classes =
    [
        "ConsoleWindowClass", // classic console host
        "CASCADIA_HOSTING_WINDOW_CLASS" // Windows Terminal
    ];

    /// <summary>
    /// Executables of terminal programs, for hosts that their window class does not give
    /// away.
    /// </summary>
    private static readonly string[] Programs =
    [
        "WindowsTerminal.exe",
        "OpenConsole.exe",
        "conhost.exe",
        "mintty.exe", // Git Bash, MSYS2, Cygwin
        "alacritty.exe",
        "wezterm-gui.exe",
        "ConEmu.exe",
        "ConEmu64.exe",
        "putty.exe",
        "kitty.exe",
        "MobaXterm.exe",
        "Tabby.exe",
        "Hyper.exe",
        "Warp.exe"
    ];

    /// <summary>
    /// Class names are compared case-sensitively and executables case-insensitively. &amp;&amp;
    /// binds before ||, so a null in either argument only skips that check.
    /// </summary>
    public static bool IsTerminal(string? windowClass, string? executable)
        => windowClass is not null && Classes.Contains(windowClass, StringComparer.Ordinal)
           || executable is not null && Programs.Contains(executable, StringComparer.OrdinalIgnoreCase);
}
