/*
 * Sets the message to the error's type name and keeps the error.
 */
namespace Galsaria.Core;

public sealed partial class AccountException
{
    public AccountException(AccountError error) : base(error.GetType().Name)
    {
        Error = error;
    }
}
