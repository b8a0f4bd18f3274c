/*
 * Lists update steps (check, join, install, skip) and two updater actions.
 */
namespace Galsaria.Core;
public enum UpdateStep
{
    Check,

    Join,

    Install,

    Skip,
}

public enum UpdaterAction
{
    Check,
    Install,
}
