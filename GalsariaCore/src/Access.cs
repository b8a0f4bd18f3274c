/*
 * Lists four access levels: Waitlist, Tester, Admin and User.
 */
namespace Galsaria.Core;
public enum Access
{
    Waitlist,
    Tester,
    Admin,
    User,
}
