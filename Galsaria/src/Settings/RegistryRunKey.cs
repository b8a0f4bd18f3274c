using Microsoft.Win32;
using Galsaria.Core;

namespace Galsaria.Settings;

/// <summary>
/// The current user's Run key, and the StartupApproved entry Windows keeps beside it to record whether a startup item has
/// been turned off.
/// </summary>
internal sealed class RegistryRunKey : IRunKey
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    public string? Command(string name)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(Run);
        return key?.GetValue(name) as string;
    }

    public void Write(string name, string command)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(Run);
        key.SetValue(name, command, RegistryValueKind.String);
    }

    public void Delete(string name)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(Run, writable: true);
        // A missing key or value is not an error, so deleting twice does nothing.
        key?.DeleteValue(name, throwOnMissingValue: false);
    }

    public byte[]? Approval(string name)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(Approved);
        // Raw bytes, or null where the key or value is absent or isn't binary.
        return key?.GetValue(name) as byte[];
    }
}
