namespace Galsaria.Shell;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using Galsaria.Core;

/// <summary>The session token in a file, protected for the current Windows user, so a sign-in lasts from one start to the next.</summary>
internal sealed class FileCredentialStore : ICredentialStore
{
    private readonly string _path;

    public FileCredentialStore(string path) => _path = path;

    /// <summary>Null when there is no file, or it cannot be read or unprotected.</summary>
    public string? Read()
    {
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }

    public void Write(string sessionToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllBytes(_path, ProtectedData.Protect(Encoding.UTF8.GetBytes(sessionToken), null, DataProtectionScope.CurrentUser));
    }

    public void Clear() => File.Delete(_path);
}
