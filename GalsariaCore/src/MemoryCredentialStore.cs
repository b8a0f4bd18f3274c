namespace Galsaria.Core;

/// <summary>
/// Process memory — for tests and any host with no storage of its own. The token
/// lives exactly as long as the process.
/// </summary>
public sealed class MemoryCredentialStore : ICredentialStore
{
    /// <summary>
    /// Volatile so a token written on one thread is seen by reads on another.
    /// </summary>
    private volatile string? _sessionToken;

    public string? Read() => _sessionToken;

    public void Write(string sessionToken) => _sessionToken = sessionToken;

    public void Clear() => _sessionToken = null;
}
