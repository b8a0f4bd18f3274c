namespace Galsaria.Settings;

using System;
using Galsaria.Core;

/// <summary>Whether Galsaria starts when the user signs in to Windows: its value under the Run key, and whether Windows' startup apps turned it off.</summary>
internal sealed class LaunchAtLogin
{
    private const string Name = "Galsaria";
    private readonly IRunKey _key;

    public LaunchAtLogin(IRunKey key) => _key = key;

    public LaunchAtLoginState State =>
        _key.Command(Name) is null ? LaunchAtLoginState.Off
        // Windows marks the entry enabled with an even first byte (0x02) and turned off with an
        // odd one (0x03); no entry means enabled.
        : _key.Approval(Name) is [var first, ..] && (first & 1) == 1 ? LaunchAtLoginState.OffInWindows
        : LaunchAtLoginState.On;

    public void Set(bool on)
    {
        if (on) _key.Write(Name, $"\"{Environment.ProcessPath}\"");
        else _key.Delete(Name);
    }
}
