/*
 * Six ways a rewrite can end, from applied through to error.
 */
namespace Galsaria.Core;
public enum RewriteOutcome
{
    Applied,
    Copied,
    NotPasted,
    Mismatched,
    Stopped,
    Error,
}
