using System.Text.Json;

namespace Galsaria.Core.Tests;

/// <summary>The rewrite jobs, from a gesture through JobQueue and GalsariaServerModel to the paste and the chip.</summary>
public class JobTests
{
    [Fact]
    public async Task RightDoubleTapCorrectsTheSelectionAndPastesTheFittedReply()
    {
        using var rig = new Rig();
        rig.Clipboard.Selection = " teh cat \n";
        rig.Server.Answer = (_, _) => Task.FromResult(FakeServer.Stream("\"The ", "cat.\""));

        await rig.Queue.Handle(new Gesture.DoubleTap(TriggerSide.Right));

        var request = Assert.Single(rig.Server.Requests);
        Assert.Equal("v1/rewrite", request.Path);
        Assert.Equal("access-token", request.Bearer);
        using var body = JsonDocument.Parse(request.Body);
        Assert.Equal("correct", body.RootElement.GetProperty("rewrite").GetProperty("kind").GetString());
        Assert.Equal(" teh cat \n", body.RootElement.GetProperty("text").GetString());
        Assert.Equal([" The cat. \n"], rig.Clipboard.Pasted);
        Assert.Equal(["Correcting", "Done"], rig.Chips.Faces);
    }

    [Fact]
    public async Task LeftDoubleTapTranslatesAndASecondOnePutsTheOriginalBack()
    {
        using var rig = new Rig();
        rig.Clipboard.Selection = "Bonjour tout le monde";
        rig.Server.Answer = (_, _) => Task.FromResult(FakeServer.Stream("Hello everyone"));

        await rig.Queue.Handle(new Gesture.DoubleTap(TriggerSide.Left));
        await rig.Queue.Handle(new Gesture.DoubleTap(TriggerSide.Left));

        var request = Assert.Single(rig.Server.Requests);
        using var body = JsonDocument.Parse(request.Body);
        var kind = body.RootElement.GetProperty("rewrite");
        Assert.Equal(("translate", "en-US", "fr"),
            (kind.GetProperty("kind").GetString(), kind.GetProperty("primary").GetString(), kind.GetProperty("secondary").GetString()));
        Assert.Equal(["Hello everyone", "Bonjour tout le monde"], rig.Clipboard.Pasted);
        Assert.Equal(["Translating", "Done", "Translating", "Done"], rig.Chips.Faces);
    }

    [Fact]
    public async Task HoldMenusOfferTheShownChoicesAndRunThem()
    {
        using var rig = new Rig();
        rig.Clipboard.Selection = "hi there";
        rig.Server.Answer = (_, _) => Task.FromResult(FakeServer.Stream("Good day."));
        rig.Preferences.RewriteMenu = rig.Preferences.RewriteMenu.With(RewriteStyle.Concise, false);

        var styles = rig.Queue.Choices(TriggerSide.Right);
        var languages = rig.Queue.Choices(TriggerSide.Left);
        await rig.Queue.Run(styles[0]);
        await rig.Queue.Run(languages[2]);

        Assert.Equal([RewriteStyle.Professional, RewriteStyle.Clearer, RewriteStyle.Email],
            styles.Cast<Rewrite.Restyle>().Select(choice => choice.Style));
        Assert.Equal(Language.Pinned, languages.Cast<Rewrite.TranslateInto>().Select(choice => choice.Target));
        var kinds = rig.Server.Requests.Select(request => JsonDocument.Parse(request.Body).RootElement.GetProperty("rewrite").GetRawText());
        Assert.Equal(["{\"kind\":\"restyle\",\"style\":\"professional\"}", "{\"kind\":\"translateInto\",\"target\":\"fr\"}"], kinds);
        Assert.Equal(["Correcting", "Done", "Translating", "Done"], rig.Chips.Faces);
    }

    [Fact]
    public async Task AStopWhileTheServerAnswersDismissesTheChipAndPastesNothing()
    {
        using var rig = new Rig();
        rig.Clipboard.Selection = "some text";
        var answering = new TaskCompletionSource<HttpResponseMessage>();
        rig.Server.Answer = (_, _) => answering.Task;

        var job = rig.Queue.Handle(new Gesture.DoubleTap(TriggerSide.Right));
        var stop = await rig.Chips.StopOffered.Task;
        Assert.True(rig.Queue.IsBusy);
        stop();
        await job;

        Assert.Equal(["Correcting", "Dismissed"], rig.Chips.Faces);
        Assert.Empty(rig.Clipboard.Pasted);
        Assert.Empty(rig.Clipboard.Written);
        Assert.False(rig.Queue.IsBusy);
    }

    [Fact]
    public async Task NothingRunsWhenPausedTurnedOffInTheProgramOrWithTheGestureOff()
    {
        using var rig = new Rig();
        rig.Clipboard.Selection = "text";
        var tap = new Gesture.DoubleTap(TriggerSide.Right);

        rig.Preferences.Paused = true;
        await rig.Queue.Handle(tap);
        rig.Preferences.Paused = false;
        rig.Preferences.TurnOffIn = ["NOTEPAD.EXE"];
        await rig.Queue.Handle(tap);
        Assert.Empty(rig.Queue.Choices(TriggerSide.Left));
        rig.Preferences.TurnOffIn = [];
        rig.Preferences.ActionsOff = new HashSet<GestureAction> { GestureAction.Correct, GestureAction.RewriteAs };
        await rig.Queue.Handle(tap);
        Assert.Empty(rig.Queue.Choices(TriggerSide.Right));
        Assert.NotEmpty(rig.Queue.Choices(TriggerSide.Left));
        rig.Preferences.ActionsOff = new HashSet<GestureAction>();
        rig.Foreground.IsOwn = true;
        await rig.Queue.Handle(tap);

        Assert.Empty(rig.Server.Requests);
        Assert.Empty(rig.Chips.Faces);
    }

    [Fact]
    public async Task RefusalsEmptyRepliesAndNothingSelectedEndAsTheChipsWords()
    {
        using var rig = new Rig();
        var tap = new Gesture.DoubleTap(TriggerSide.Right);
        rig.Clipboard.Selection = "text";
        rig.Server.Answer = (_, _) => Task.FromResult(FakeServer.Json(403, "{\"error\":{\"code\":\"waitlisted\"}}"));
        await rig.Queue.Handle(tap);
        rig.Server.Answer = (_, _) => Task.FromResult(FakeServer.Json(413, "{}"));
        await rig.Queue.Handle(tap);
        rig.Server.Answer = (_, _) => Task.FromResult(FakeServer.Stream());
        await rig.Queue.Handle(tap);
        rig.Server.Answer = (_, _) => Task.FromResult(FakeServer.Json(200, "not events"));
        await rig.Queue.Handle(tap);
        rig.Clipboard.Selection = "  ";
        await rig.Queue.Handle(tap);

        Assert.Equal(["Correcting", "Failed:Waitlisted", "Correcting", "Failed:TooLong", "Correcting", "Failed:EmptyReply",
            "Correcting", "Failed:Upstream", "NothingSelected", "NothingSelected"], rig.Chips.Faces);
        Assert.Empty(rig.Clipboard.Pasted);
    }

    [Fact]
    public async Task AResultThatCannotBePastedWaitsOnTheClipboard()
    {
        using var rig = new Rig();
        rig.Clipboard.Selection = "text";
        rig.Server.Answer = (_, _) => Task.FromResult(FakeServer.Stream("Text."));
        rig.Clipboard.Outcome = PasteOutcome.Unread;
        await rig.Queue.Handle(new Gesture.DoubleTap(TriggerSide.Right));
        rig.Clipboard.Outcome = PasteOutcome.NewerCopy;
        await rig.Queue.Handle(new Gesture.DoubleTap(TriggerSide.Right));

        Assert.Equal(["Text."], rig.Clipboard.Written);
        Assert.Equal(["Correcting", "Copied", "Correcting", "Failed:NotPasted"], rig.Chips.Faces);
    }
}
