namespace Galsaria.Core.Tests;

/// <summary>The keyboard rules the gestures rest on: KeyMapper into TriggerGestureDetector, the menu's keys, HoldCheck and MenuWait.</summary>
public class GestureTests
{
    const int LeftShift = 0xA0, RightShift = 0xA1, Control = 0xA2, LetterA = 0x41;

    /// <summary>Key events at their times, through the mapper and the detector as the listener joins them, ticking between.</summary>
    static List<Gesture> Play(params (double At, int Key, bool IsUp)[] events)
    {
        var mapper = new KeyMapper();
        var detector = new TriggerGestureDetector();
        var heard = new List<Gesture>();
        foreach (var (at, key, isUp) in events)
        {
            if (detector.Tick(at) is { } ticked) heard.Add(ticked);
            if (mapper.Map(new KeyEvent(key, isUp, IsOwn: false)) is { } input && detector.Handle(input, at) is { } gesture)
                heard.Add(gesture);
        }
        return heard;
    }

    [Fact]
    public void TwoQuickTapsAreADoubleTapOnTheirSide()
    {
        Assert.Equal([new Gesture.DoubleTap(TriggerSide.Right)],
            Play((0, RightShift, false), (0.1, RightShift, true), (0.3, RightShift, false), (0.4, RightShift, true)));
        // Too long a gap, or the other side, starts over.
        Assert.Empty(Play((0, LeftShift, false), (0.1, LeftShift, true), (0.5, LeftShift, false), (0.6, LeftShift, true)));
        Assert.Empty(Play((0, LeftShift, false), (0.1, LeftShift, true), (0.2, RightShift, false), (0.3, RightShift, true)));
    }

    [Fact]
    public void AHoldArmsThenEndsAsALongPressOrIsDisarmed()
    {
        Assert.Equal([new Gesture.Armed(TriggerSide.Left), new Gesture.LongPress(TriggerSide.Left)],
            Play((0, LeftShift, false), (0.6, LeftShift, false), (0.9, LeftShift, true)));
        // A key pressed during the hold disarms it; a hold past the horizon is abandoned.
        Assert.Equal([new Gesture.Armed(TriggerSide.Left), new Gesture.Disarmed()],
            Play((0, LeftShift, false), (0.6, LeftShift, false), (0.7, LetterA, false)));
        Assert.Equal([new Gesture.Armed(TriggerSide.Right), new Gesture.Disarmed()],
            Play((0, RightShift, false), (0.6, RightShift, false), (2.1, RightShift, true)));
    }

    [Fact]
    public void ChordsAndOwnInputAreNoGesture()
    {
        Assert.Empty(Play((0, Control, false), (0.05, RightShift, false), (0.1, RightShift, true),
            (0.2, RightShift, false), (0.3, RightShift, true)));
        var mapper = new KeyMapper();
        Assert.Null(mapper.Map(new KeyEvent(RightShift, false, IsOwn: true)));
        Assert.NotNull(mapper.Map(new KeyEvent(RightShift, false, false)));
        Assert.Null(mapper.Map(new KeyEvent(RightShift, false, false)));
    }

    [Fact]
    public void TheOpenMenuTakesItsKeysAndLetsModifiersAndEarlierKeysThrough()
    {
        var router = new MenuKeyRouter();
        var before = router.Route(new KeyEvent(0x28, false, false));
        router.Open();

        Assert.Equal((false, new MenuAction.None()), before);
        Assert.Equal((true, new MenuAction.None()), router.Route(new KeyEvent(0x28, false, false)));
        Assert.Equal((false, new MenuAction.None()), router.Route(new KeyEvent(0x28, true, false)));
        Assert.Equal((true, new MenuAction.PickNumber(3)), router.Route(new KeyEvent(0x33, false, false)));
        Assert.Equal((true, new MenuAction.None()), router.Route(new KeyEvent(0x33, true, false)));
        Assert.Equal((true, new MenuAction.Up()), router.Route(new KeyEvent(0x26, false, false)));
        Assert.Equal((true, new MenuAction.Pick()), router.Route(new KeyEvent(0x0D, false, false)));
        Assert.Equal((false, new MenuAction.None()), router.Route(new KeyEvent(RightShift, false, false)));
        Assert.Equal((false, new MenuAction.None()), router.Route(new KeyEvent(Control, false, false)));
        Assert.Equal((false, new MenuAction.Close()), router.Route(new KeyEvent(LetterA, false, false)));
    }

    [Fact]
    public async Task HoldCheckActsOnlyOnTheLatestPress()
    {
        var verdicts = new Queue<TaskCompletionSource<bool>>();
        var check = new HoldCheck(() => { var verdict = new TaskCompletionSource<bool>(); verdicts.Enqueue(verdict); return verdict.Task; });

        var first = check.Armed(TriggerSide.Left);
        var released = check.Released(TriggerSide.Left);
        Assert.Single(verdicts);
        verdicts.Dequeue().SetResult(true);
        Assert.False(await first);
        Assert.True(await released);

        var stale = check.Armed(TriggerSide.Right);
        check.Disarmed();
        verdicts.Dequeue().SetResult(true);
        Assert.False(await stale);
    }

    [Fact]
    public void MenuWaitHandsOverItsOwnKeysOnce()
    {
        var wait = new MenuWait();
        wait.Begin(1);
        wait.Key(1, new MenuAction.Down());
        wait.Key(2, new MenuAction.Up());
        wait.Key(1, new MenuAction.Pick());

        Assert.Null(wait.End(2));
        Assert.Equal([new MenuAction.Down(), new MenuAction.Pick()], wait.End(1));
        Assert.Null(wait.End(1));
        wait.Begin(3);
        wait.Key(3, new MenuAction.Close());
        Assert.Null(wait.End(3));
    }
}
