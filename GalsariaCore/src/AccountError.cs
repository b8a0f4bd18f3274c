namespace Galsaria.Core;

/// <summary>
/// Why an account call failed — a closed set the application describes its own way.
/// Same discipline as <see cref="ModelError"/>: every
/// failure is a value to branch on, not an exception to catch.
/// </summary>
public abstract record AccountError
{
    /// <summary>
    /// Private so only the nested records can derive, which keeps the set of failures closed.
    /// </summary>
    private AccountError()
    {
    }

    public sealed record SignedOut : AccountError;

    public sealed record StateMismatch : AccountError;

    public sealed record CallbackRefused : AccountError;

    public sealed record ExchangeRefused(string Code) : AccountError;

    /// <summary>
    /// Code is null when the reply body lacks a string "code".
    /// </summary>
    public sealed record Http(int Status, string? Code) : AccountError;
}
