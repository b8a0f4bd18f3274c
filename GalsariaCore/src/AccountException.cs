namespace Galsaria.Core;

/// <summary>
/// An <see cref="AccountError"/> raised as an exception.
/// </summary>
public sealed partial class AccountException : Exception
{
    /// <summary>
    /// The failure as a value, so handlers can branch on its case.
    /// </summary>
    public AccountError Error { get; }
}
