/*
 * Chooses the welcome status line by precedence: working, then a done step (MenuEmpty if its menu
 * was empty), not listening, a hint, else a tip.
 */
namespace Galsaria.Core;
public static class WelcomeLine
{
    public static WelcomeLineKind Kind(bool isWorking, WelcomeDemo demo, bool isListening, DemoHint? hint)
    {
        if (isWorking) return WelcomeLineKind.Working;
        if (demo.IsStepDone) return demo.StepHint is DemoHint.MenuEmpty ? WelcomeLineKind.MenuEmpty : WelcomeLineKind.Done;
        if (!isListening) return WelcomeLineKind.NotListening;
        if (hint != null) return WelcomeLineKind.Hint;
        return WelcomeLineKind.Tip;
    }
}
