namespace Galsaria.Core;
/// <summary>
/// What the menu's rows lead to — see WelcomeDemo.Pick.
/// </summary>
public enum PickResult { Applied, AlreadyIn, Ignored }

/// <summary>
/// Unknown is zero, so a default value reads as Unknown.
/// </summary>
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
