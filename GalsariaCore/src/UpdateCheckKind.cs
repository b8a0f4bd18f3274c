/*
 * Whether an update check runs in the background or manually.
 */
namespace Galsaria.Core;
public enum UpdateCheckKind
{
    Background,
    Manual,
}
