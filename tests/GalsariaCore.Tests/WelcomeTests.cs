/*
 * Drives the welcome tour's WelcomeDemo through its four practice screens with scripted gestures
 * and then past the sign-in screen, and drives DemoCoach with timed key events to see which hint
 * each mistake earns. The demo is one stateful object. Each Next call moves it to the following
 * screen. Handle answers a gesture with a hint, a run or a menu, and FinishRun, Pick and
 * MenuDismissed take the token of the outcome they close.
 */
namespace Galsaria.Core.Tests;

/// <summary>The welcome tour: the walk through its practice steps, and the coach's hints.</summary>
public class WelcomeTests
{
    static readonly Language English = new("en-US"), French = new("fr");

    [Fact]
    public void TheTourWalksItsFourPracticeStepsOnThePracticeSentence()
    {
        // HasAccount starts true, so the fifth Next stops on SignIn; the last Next passes a copy
        // with it false and reaches Finish.
        var settings = new WelcomeSettings(English, French, [RewriteStyle.Professional, RewriteStyle.Concise], [French, new("es")], HasAccount: true);
        var demo = new WelcomeDemo();

        demo.Next(settings);
        Assert.Equal((WelcomeScreen.Correct, DemoText.Draft(English)), (demo.Screen, demo.Text));
        // The Correct step wants a right double tap, so a left double tap and a right long press
        // each get a hint instead of a run.
        Assert.Equal(new WelcomeOutcome.Hint(new DemoHint.WrongSide(TriggerSide.Left)), demo.Handle(new Gesture.DoubleTap(TriggerSide.Left)));
        Assert.Equal(new WelcomeOutcome.Hint(new DemoHint.HoldOnTapStep()), demo.Handle(new Gesture.LongPress(TriggerSide.Right)));
        var run = Assert.IsType<WelcomeOutcome.Run>(demo.Handle(new Gesture.DoubleTap(TriggerSide.Right)));
        // While the run is pending the tour cannot continue; FinishRun with that run's token
        // completes it and puts the corrected text in place.
        Assert.False(demo.CanContinue());
        Assert.True(demo.FinishRun(run.Token));
        Assert.Equal(DemoText.Text(new DemoVersion.Corrected(), English), demo.Text);

        demo.Next(settings);
        // On the restyle step an armed gesture only earns the ChipShowing hint. The long press
        // opens a menu with one entry per style in settings, so Menu[1] is Concise.
        Assert.Equal(new WelcomeOutcome.Hint(new DemoHint.ChipShowing()), demo.Handle(new Gesture.Armed(TriggerSide.Right)));
        var menu = Assert.IsType<WelcomeOutcome.OpenMenu>(demo.Handle(new Gesture.LongPress(TriggerSide.Right)));
        Assert.Equal(2, demo.Menu.Count);
        Assert.Equal(PickResult.Applied, demo.Pick(demo.Menu[1], menu.Token));
        var concise = DemoText.Text(new DemoVersion.Style(RewriteStyle.Concise), English);
        Assert.Equal(concise, demo.Text);

        demo.Next(settings);
        // A left double tap translates, and the concise style carries over into the French text.
        run = Assert.IsType<WelcomeOutcome.Run>(demo.Handle(new Gesture.DoubleTap(TriggerSide.Left)));
        Assert.True(demo.FinishRun(run.Token));
        Assert.Equal((French, DemoText.Text(new DemoVersion.Style(RewriteStyle.Concise), French)), (demo.TextLanguage, demo.Text));
        Assert.NotEqual(concise, demo.Text);

        demo.Next(settings);
        menu = Assert.IsType<WelcomeOutcome.OpenMenu>(demo.Handle(new Gesture.LongPress(TriggerSide.Left)));
        // Dismissing with the menu's own token succeeds, so a second long press opens a fresh
        // menu. A pick with token 0 is Ignored, and Menu[0] with the live token is AlreadyIn,
        // since the text is already French.
        Assert.True(demo.MenuDismissed(menu.Token));
        menu = Assert.IsType<WelcomeOutcome.OpenMenu>(demo.Handle(new Gesture.LongPress(TriggerSide.Left)));
        Assert.Equal(PickResult.Ignored, demo.Pick(demo.Menu[0], new RunToken(0)));
        Assert.Equal(PickResult.AlreadyIn, demo.Pick(demo.Menu[0], menu.Token));

        demo.Next(settings);
        Assert.Equal(WelcomeScreen.SignIn, demo.Screen);
        Assert.False(demo.CanContinue(false));
        demo.Next(settings with { HasAccount = false });
        Assert.Equal(WelcomeScreen.Finish, demo.Screen);
    }

    [Fact]
    public void EveryPracticeVersionHasItsTextInEnglishAndFrench()
    {
        // Every style plus Corrected, so each practice version is checked in all three languages.
        var versions = Enum.GetValues<RewriteStyle>().Select(style => (DemoVersion)new DemoVersion.Style(style)).Append(new DemoVersion.Corrected());
        foreach (var language in new[] { English, new("en-GB"), French })
            Assert.All(versions, version => Assert.False(string.IsNullOrWhiteSpace(DemoText.Text(version, language))));
        Assert.Equal(French, DemoText.DraftLanguage(French));
        // A language with no practice text, such as de, falls back to an English draft, and Text
        // returns null for it.
        Assert.Equal(English, DemoText.DraftLanguage(new("de")));
        Assert.Null(DemoText.Text(new DemoVersion.Corrected(), new("de")));
        // IsDemoStep holds for exactly the four practice screens, in enum order.
        Assert.Equal([WelcomeScreen.Correct, WelcomeScreen.Restyle, WelcomeScreen.Translate, WelcomeScreen.TranslateInto],
            Enum.GetValues<WelcomeScreen>().Where(screen => screen.IsDemoStep()));
    }

    /// <summary>
    /// The two key codes tell the trigger sides apart.
    /// </summary>
    static KeyEvent Key(TriggerSide side, bool isUp) => new(side == TriggerSide.Left ? 0xA0 : 0xA1, isUp, false);

    [Fact]
    public void TheCoachNamesWhatWentWrongWithATap()
    {
        // Times are in seconds. A single right tap at 0 to 0.1 gets no hint at 0.3 but gets
        // TapTwice at 0.5. A left tap at 1 is reported as WrongSide(Left) only at the next right
        // press. A 0.4 s press is TooSlow, and a 2.5 s press is HeldTooLong.
        var coach = new DemoCoach(TriggerSide.Right, DemoKind.DoubleTap);
        Assert.Null(coach.Handle(Key(TriggerSide.Right, false), 0));
        Assert.Null(coach.Handle(Key(TriggerSide.Right, true), 0.1));
        Assert.Null(coach.Tick(0.3));
        Assert.Equal(new DemoHint.TapTwice(), coach.Tick(0.5));
        Assert.Null(coach.Handle(Key(TriggerSide.Left, false), 1));
        Assert.Null(coach.Handle(Key(TriggerSide.Left, true), 1.1));
        Assert.Equal(new DemoHint.WrongSide(TriggerSide.Left), coach.Handle(Key(TriggerSide.Right, false), 2));
        Assert.Equal(new DemoHint.TooSlow(), coach.Handle(Key(TriggerSide.Right, true), 2.4));
        Assert.Null(coach.Handle(Key(TriggerSide.Right, false), 3));
        Assert.Equal(new DemoHint.HeldTooLong(), coach.Handle(Key(TriggerSide.Right, true), 5.5));
        Assert.Null(coach.Handle(Key(TriggerSide.Right, false), 6));
        // Interrupt reports once, after which the release at 6.5 is silent.
        Assert.Equal(new DemoHint.Interrupted(), coach.Interrupt());
        Assert.Null(coach.Interrupt());
        Assert.Null(coach.Handle(Key(TriggerSide.Right, true), 6.5));
        Assert.Null(coach.Handle(Key(TriggerSide.Left, false), 7));
        // Pressing right while left is still down gives OneAtATime.
        Assert.Equal(new DemoHint.OneAtATime(), coach.Handle(Key(TriggerSide.Right, false), 7.1));
    }

    [Fact]
    public void OnAHoldStepATapIsTooShort()
    {
        var coach = new DemoCoach(TriggerSide.Left, DemoKind.Hold);
        coach.Handle(Key(TriggerSide.Left, false), 0);
        coach.Handle(Key(TriggerSide.Left, true), 0.1);
        // A 0.1 s tap on a hold step is flagged at the next tick.
        Assert.Equal(new DemoHint.HoldLonger(), coach.Tick(1));
        coach.Handle(Key(TriggerSide.Left, false), 2);
        // A 0.8 s hold passes with no hint and leaves no pending check time.
        Assert.Null(coach.Handle(Key(TriggerSide.Left, true), 2.8));
        Assert.Null(coach.CheckTime);
    }
}
