namespace Galsaria.Core;

/// <summary>
/// Whether there is a session — signed out, or signed in with the email and access
/// level the server reported.
/// </summary>
public abstract record AccountState
{
    /// <summary>
    /// Private so these two nested cases are the only possible states.
    /// </summary>
    private AccountState()
    {
    }

    public sealed record SignedOut : AccountState;

    public sealed record SignedIn(string? Email, Access? Access) : AccountState;
}
