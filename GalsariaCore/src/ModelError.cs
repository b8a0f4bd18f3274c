namespace Galsaria.Core;

/// <summary>
/// Why a rewrite failed, as the server or the wire told it. A closed set, like
/// <see cref="AccountError"/>: ChipWords gives each case its words.
/// </summary>
public abstract record ModelError
{
    /// <summary>
    /// Private so only the nested records can derive, which keeps the set of failures closed.
    /// </summary>
    private ModelError()
    {
    }

    public sealed record Refused : ModelError;

    public sealed record Waitlisted : ModelError;

    public sealed record SignedOut : ModelError;

    public sealed record TooLong : ModelError;

    public sealed record RateLimited : ModelError;

    public sealed record Upstream : ModelError;

    public sealed record Truncated : ModelError;

    public sealed record EmptyReply : ModelError;

    /// <summary>
    /// Code is null when the refusal's body carries no code.
    /// </summary>
    public sealed record Http(int Status, string? Code) : ModelError;
}

/// <summary>
/// A <see cref="ModelError"/> raised as an exception.
/// </summary>
public sealed class ModelException(ModelError error) : Exception(error.GetType().Name)
{
    /// <summary>
    /// The failure as a value, so handlers can branch on its case.
    /// </summary>
    public ModelError Error { get; } = error;
}
