namespace Galsaria.Core;

/// <summary>
/// The welcome dialog's account decisions — testable without a desktop, in the same way gestures are. See
/// <see cref="Status"/>.
/// </summary>
public static class WelcomeAccount
{
    /// <summary>Which of the dialog's account states to show. A developer token wins over a signed-in
    /// account and the waitlist.</summary>
    public static WelcomeAccountStatus Status(bool hasServer, bool developerToken, AccountState state) =>
        !hasServer ? WelcomeAccountStatus.Unconfigured :
        developerToken ? WelcomeAccountStatus.DeveloperToken :
        state switch
        {
            AccountState.SignedIn { Access: Access.Waitlist } => WelcomeAccountStatus.Waitlist,
            AccountState.SignedIn { Access: not null } => WelcomeAccountStatus.Ready,
            AccountState.SignedIn => WelcomeAccountStatus.SignedIn,
            _ => WelcomeAccountStatus.SignedOut,
        };
}
