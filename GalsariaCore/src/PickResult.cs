namespace Galsaria.Core;
/// <summary>
/// What the menu's rows lead to — see WelcomeDemo.Pick.
/// </summary>
public enum PickResult { Applied, AlreadyIn, Ignored }
