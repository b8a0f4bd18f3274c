/*
 * Maps a failure to the key of the dialogue that explains it: model errors by kind, timeouts and
 * lost connections by their own keys, anything else to "SomethingWrong".
 */
namespace Galsaria.Core;

/// The name of a failure is what it is called here; what it says is
/// dialogue.
public static class ChipWords
{
    /// <summary>
    /// Model failures are unwrapped and keyed by their error.
    /// </summary>
    public static string KeyFor(Exception error) => error switch
    {
        ModelException any  => KeyFor(any.Error),
        TimeoutException    => "TookTooLong",
        HttpRequestException {
            // Only failing to resolve or reach the host counts as offline.
            HttpRequestError: HttpRequestError.NameResolutionError
                          or  HttpRequestError.ConnectionError}
                            => "Offline",
        _                   => "SomethingWrong",
    };

    /// <summary>
    /// An unlisted ModelError throws instead of getting a fallback key.
    /// </summary>
    private static string KeyFor(ModelError error) => error switch
    {
        ModelError.Refused    => "Refused",
        ModelError.Waitlisted => "Waitlisted",
        ModelError.SignedOut  => "SignedOut",
        ModelError.TooLong    => "TooLong",
        ModelError.RateLimited=> "RateLimited",
        ModelError.Upstream   => "Upstream",
        ModelError.Truncated  => "Truncated",
        ModelError.EmptyReply => "EmptyReply",
        ModelError.Http       => "SomethingWrong",
        _ => throw new ArgumentOutOfRangeException(nameof(error),
            error.GetType().Name, "an error with no words"),
    };
}
