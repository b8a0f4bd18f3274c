/*
 * Declares three enums for welcome screens, account states and line kinds, each numbered from zero
 * in declaration order.
 */
namespace Galsaria.Core;

public enum WelcomeScreen
{
  Welcome,
  Correct,
  Restyle,
  Translate,
  TranslateInto,
  SignIn,
  Finish,
}

public enum WelcomeAccountStatus
{
  SignedOut,
  Waitlist,
  Ready,
  SignedIn,
  DeveloperToken,
  Unconfigured,
}

public enum WelcomeLineKind
{
  Working,
  Done,
  MenuEmpty,
  NotListening,
  Hint,
  Tip,
}
