/*
 * Three launch-at-login states: off, on, and off in Windows.
 */
namespace Galsaria.Core;
public enum LaunchAtLoginState
{
    Off,
    On,
    OffInWindows,
}
