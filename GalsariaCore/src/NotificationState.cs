/*
 * Notification states; Unknown is zero, so it is the enum's default value.
 */
namespace Galsaria.Core;

public enum NotificationState
{
    Unknown = 0,
    NotPresent,
    Busy,
    RunningD3dFullScreen,
    PresentationMode,
    AcceptsNotifications,
    QuietTime,
    App,
}
