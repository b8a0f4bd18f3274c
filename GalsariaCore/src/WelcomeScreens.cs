/*
 * Extension helpers for the four demo screens: their step numbers, the side and gesture kind each
 * expects, and their order.
 */
using System.Collections.Generic;
namespace Galsaria.Core;
public static class WelcomeScreens
{
    /// <summary>1-based "Step x of y". Only the four demo screens are steps.</summary>
    public static int? Step(this WelcomeScreen screen) => screen switch
    {
        WelcomeScreen.Correct => 1,
        WelcomeScreen.Restyle => 2,
        WelcomeScreen.Translate => 3,
        WelcomeScreen.TranslateInto => 4,
        _ => null,
    };

    /// <summary>
    /// Correct and Restyle expect the right side, the two translate steps the left, and each side
    /// has one tap step and one hold step; other screens return null, which makes Handle answer
    /// None.
    /// </summary>
    public static (TriggerSide Side, DemoKind Kind)? Expected(this WelcomeScreen screen) => screen switch
    {
        WelcomeScreen.Correct => (TriggerSide.Right, DemoKind.DoubleTap),
        WelcomeScreen.Restyle => (TriggerSide.Right, DemoKind.Hold),
        WelcomeScreen.Translate => (TriggerSide.Left, DemoKind.DoubleTap),
        WelcomeScreen.TranslateInto => (TriggerSide.Left, DemoKind.Hold),
        _ => null,
    };

    public static IReadOnlyList<WelcomeScreen> DemoSteps { get; } =
    [
        WelcomeScreen.Correct, WelcomeScreen.Restyle,
        WelcomeScreen.Translate, WelcomeScreen.TranslateInto,
    ];

    /// <summary>Whether the screen is one of the four practice steps.</summary>
    public static bool IsDemoStep(this WelcomeScreen screen) => screen.Step() is not null;
}
