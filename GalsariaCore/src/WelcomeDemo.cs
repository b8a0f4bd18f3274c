/*
 * Drives the welcome walkthrough as a state machine over WelcomeScreen: Next and Skip move between
 * screens through Enter, which resets the step and prepares its practice text. Handle turns a
 * gesture into an outcome and, when it matches the step's expected side and kind, starts a run by
 * issuing a fresh RunToken held in Busy. The caller ends that run with FinishRun on tap steps, or
 * with Pick or MenuDismissed on hold steps, passing the same token; any other token is ignored.
 * Completing a step updates the demo version, language and text and sets IsStepDone.
 */
using System.Collections.Generic;
using System.Linq;

namespace Galsaria.Core;
public sealed class WelcomeDemo
{
    /// <summary>
    /// Starting text language before any step has set one.
    /// </summary>
    private static readonly Language AmericanEnglish = new("en-US");

    public WelcomeScreen Screen { get; private set; } = WelcomeScreen.Welcome;
    public WelcomeSettings? Settings { get; private set; }
    public bool IsStepDone { get; private set; }

    public DemoVersion? TextVersion { get; private set; }
    public DemoHint? StepHint { get; private set; }
    public string Text { get; private set; } = "";
    public Language TextLanguage { get; private set; } = AmericanEnglish;

    public Language? TranslateTarget { get; private set; }

    public RewriteStyle? PickedStyle { get; private set; }
    public Language? PickedLanguage { get; private set; }
    public bool PickWasAlreadyIn { get; private set; }

    /// <summary>
    /// Counter behind RunToken numbers, incremented before each use, so the first token is 1, the
    /// next 2, and so on.
    /// </summary>
    private int _lastToken;

    /// <summary>
    /// Handle refuses gestures while this is set, and FinishRun, Pick and MenuDismissed act only
    /// when given a token equal to it.
    /// </summary>
    public RunToken? Busy { get; private set; }

    /// <summary>The rows the demo menu offers on the current screen.</summary>
    public IReadOnlyList<Rewrite> Menu => (Settings, Screen) switch
    {
        ({ } settings, WelcomeScreen.Restyle) => [.. settings.Styles.Select(style => new Rewrite.Restyle(style))],
        ({ } settings, WelcomeScreen.TranslateInto) => [.. settings.Languages.Select(language => new Rewrite.TranslateInto(language))],
        _ => [],
    };

    private RunToken Begin()
    {
        _lastToken++;
        var token = new RunToken(_lastToken);
        Busy = token;
        return token;
    }

    /// <summary>
    /// Moves to the screen after the current one in the enum's order; it does nothing on Finish,
    /// and when that screen would be SignIn but settings report no account, it goes to Finish
    /// instead.
    /// </summary>
    public void Next(WelcomeSettings settings)
    {
        if (Screen == WelcomeScreen.Finish) return;
        var next = Screen + 1;
        if (next == WelcomeScreen.SignIn && !settings.HasAccount) next = WelcomeScreen.Finish;
        Enter(next, settings);
    }

    public void Skip(WelcomeSettings settings)
    {
        // Skipping is only allowed from Welcome or a demo step; it jumps past the remaining demo
        // steps to SignIn with an account, else to Finish.
        if (Screen != WelcomeScreen.Welcome && !Screen.IsDemoStep()) return;
        Enter(settings.HasAccount ? WelcomeScreen.SignIn : WelcomeScreen.Finish, settings);
    }

    /// <summary>
    /// Welcome and Finish always allow continuing, SignIn uses the caller's condition, and every
    /// other screen waits for IsStepDone.
    /// </summary>
    public bool CanContinue(bool condition = false) => Screen switch
    {
        WelcomeScreen.Welcome => true,
        WelcomeScreen.SignIn => condition,
        WelcomeScreen.Finish => true,
        _ => IsStepDone,
    };

    /// <summary>What a gesture does here. None is everything the gesture
    /// doesn't understand as an answer — the wrong kind, or no current
    /// step to answer at all.</summary>
    public WelcomeOutcome Handle(Gesture gesture)
    {
        // Gestures count for nothing on screens with no expected gesture, after the step is done,
        // or while a run is pending, so a second run cannot start before the first ends.
        if (WelcomeScreens.Expected(Screen) is not (var side, var kind) || IsStepDone || Busy != null) return new WelcomeOutcome.None();
        switch (gesture)
        {
            case Gesture.DoubleTap d:
                // The side is checked before the kind, so a wrong-side tap on a hold step reports
                // the side, not the kind.
                if (d.Side != side) return new WelcomeOutcome.Hint(new DemoHint.WrongSide(d.Side));
                return kind == DemoKind.Hold
                    ? new WelcomeOutcome.Hint(new DemoHint.TapOnHoldStep())
                    : new WelcomeOutcome.Run(d.Side, Begin());
            case Gesture.LongPress l:
                if (l.Side != side) return new WelcomeOutcome.Hint(new DemoHint.WrongSide(l.Side));
                return kind == DemoKind.Hold
                    ? new WelcomeOutcome.OpenMenu(l.Side, Begin())
                    : new WelcomeOutcome.Hint(new DemoHint.HoldOnTapStep());
            // Armed on the expected side of a hold step gives a ChipShowing hint; any other Armed
            // falls through to None.
            case Gesture.Armed a when a.Side == side && kind == DemoKind.Hold: return new WelcomeOutcome.Hint(new DemoHint.ChipShowing());
            default: return new WelcomeOutcome.None();
        }
    }

    public bool FinishRun(RunToken token)
    {
        // Busy is cleared before the screen is checked, so on a screen other than Correct or
        // Translate the run is released and false is returned.
        if (Busy != token) return false;
        Busy = null;
        switch (Screen)
        {
            case WelcomeScreen.Correct:
                Set(new DemoVersion.Corrected(), TextLanguage);
                break;
            case WelcomeScreen.Translate:
                // Falls back to the corrected version when no version is set, and to the current
                // language when no target was chosen.
                Set(TextVersion ?? new DemoVersion.Corrected(), TranslateTarget ?? TextLanguage);
                break;
            default:
                return false;
        }

        IsStepDone = true;
        return true;
    }

    public PickResult Pick(Rewrite rewrite, RunToken token)
    {
        // A choice whose kind doesn't match the screen is ignored and leaves Busy set, so the same
        // token can still be used for a pick or MenuDismissed.
        if (Busy != token) return PickResult.Ignored;
        switch (Screen, rewrite)
        {
            case (WelcomeScreen.Restyle, Rewrite.Restyle r):
                Busy = null;
                PickedStyle = r.Style;
                Set(new DemoVersion.Style(r.Style), TextLanguage);
                break;
            case (WelcomeScreen.TranslateInto, Rewrite.TranslateInto t):
                Busy = null;
                PickedLanguage = t.Target;
                // True when the chosen language equals the text's current one; Pick then returns
                // AlreadyIn instead of Applied.
                PickWasAlreadyIn = t.Target == TextLanguage;
                Set(TextVersion ?? new DemoVersion.Corrected(), t.Target);
                break;
            default:
                return PickResult.Ignored;
        }

        IsStepDone = true;
        // Enter never resets PickWasAlreadyIn, so the screen check keeps a Restyle pick from
        // returning AlreadyIn.
        return PickWasAlreadyIn && Screen == WelcomeScreen.TranslateInto ? PickResult.AlreadyIn : PickResult.Applied;
    }

    public bool MenuDismissed(RunToken token)
    {
        // Closes the menu without a choice: the run is released but the step stays undone.
        if (Busy != token) return false;
        Busy = null;
        return true;
    }

    private void Set(DemoVersion version, Language language)
    {
        TextVersion = version;
        TextLanguage = language;
        // When DemoText has nothing for this version and language, the previous Text stays while
        // the version and language still change.
        Text = DemoText.Text(version, language) ?? Text;
    }

    /// <summary>
    /// Resets the run, done flag and hint, and stores the settings that Menu reads; TranslateTarget
    /// and the picks are kept.
    /// </summary>
    private void Enter(WelcomeScreen screen, WelcomeSettings settings)
    {
        Screen = screen;
        Settings = settings;
        Busy = null;
        IsStepDone = false;
        StepHint = null;
        switch (screen)
        {
            case WelcomeScreen.Correct:
                // Correct starts from a draft in a language DemoText derives from the primary
                // language, and clears the version.
                var language = DemoText.DraftLanguage(settings.Primary);
                TextLanguage = language;
                TextVersion = null;
                Text = DemoText.Draft(language) ?? "";
                break;
            case WelcomeScreen.Restyle when settings.Styles.Count == 0:
            case WelcomeScreen.TranslateInto when settings.Languages.Count == 0:
                // An empty menu: the step counts as done, with a line saying so.
                IsStepDone = true;
                StepHint = new DemoHint.MenuEmpty();
                break;
            case WelcomeScreen.Translate:
                // Targets away from the text's current language: text in the primary language
                // targets the secondary, any other text targets the primary.
                TranslateTarget = TextLanguage == settings.Primary ? settings.Secondary : settings.Primary;
                break;
        }
    }
}
