namespace Galsaria.Core;

/// <summary>Values for one browser sign-in attempt.</summary>
public sealed record SignInAttempt(
    Uri Url,
    string State,
    string CodeVerifier,
    string RedirectUri)
{
    /// <summary>
    /// Fixed text so logging the record never prints the state or verifier.
    /// </summary>
    public override string ToString() => "SignInAttempt";
}
