/*
 * Checks the pure rules behind clipboard restoring, paste detection, line copies, Chromium custom
 * data, the target gate, the sticky keys cover and error scrubbing, each by feeding values and
 * asserting the exact result. Times are spans from a fixed paste moment, so each case reads as
 * offsets from it, and the gate and cover tests change their fake systems step by step and check
 * what each step leaves behind.
 */
using System.Text;

namespace Galsaria.Core.Tests;

/// <summary>The rules under the clipboard, the target window, sticky keys and error reports.</summary>
public class ClipboardTests
{
    static readonly TimeSpan Pasted = TimeSpan.FromSeconds(1);

    [Fact]
    public void TheClipboardIsPutBackOnlyOnceThePasteWasReadOrTheResultWaitedItsLimit()
    {
        // A read 100 ms after the paste, checked at 120 ms, waits until Margin has passed after
        // the read.
        Assert.Equal(new PutBackStep.Wait(Pasted + ClipboardPutBack.Margin + TimeSpan.FromMilliseconds(100)),
            ClipboardPutBack.Next(Pasted, Pasted + TimeSpan.FromMilliseconds(100), true, Pasted + TimeSpan.FromMilliseconds(120)));
        Assert.Equal(new PutBackStep.PutBack(), ClipboardPutBack.Next(Pasted, Pasted, false, Pasted + ClipboardPutBack.Margin));
        // A second time earlier than the first gives KeepNewer.
        Assert.Equal(new PutBackStep.KeepNewer(), ClipboardPutBack.Next(Pasted, Pasted - TimeSpan.FromMilliseconds(1), false, Pasted));
        // With no read yet, the step waits until Limit after the paste, and at that moment gives
        // LeaveResult.
        Assert.Equal(new PutBackStep.Wait(Pasted + ClipboardPutBack.Limit), ClipboardPutBack.Next(Pasted, null, true, Pasted));
        Assert.Equal(new PutBackStep.LeaveResult(), ClipboardPutBack.Next(Pasted, null, true, Pasted + ClipboardPutBack.Limit));
    }

    [Fact]
    public void AReadCountsAsThePasteFromTheTargetOrASentReadByChromium()
    {
        Assert.True(PasteRead.Counts(PasteReader.Target, false, false));
        // A read with no window counts only when both flags hold, the second of them coming from
        // the Chromium class check.
        Assert.True(PasteRead.Counts(PasteReader.NoWindow, true, PasteRead.IsChromium("Chrome_WidgetWin_1")));
        Assert.False(PasteRead.Counts(PasteReader.NoWindow, false, true));
        Assert.False(PasteRead.Counts(PasteReader.Other, true, true));
        // The class name match is case-sensitive.
        Assert.False(PasteRead.IsChromium("chrome_widgetwin_1"));
    }

    [Fact]
    public void LineCopiesAreToldApartFromSelections()
    {
        Assert.True(LineCopy.IsLineCopy(["Text", "MSDEVLineSelect"], null));
        // Only a JSON boolean true counts; the string "true" and malformed JSON do not.
        Assert.True(LineCopy.IsLineCopy(["Text"], "{\"isFromEmptySelection\":true}"));
        Assert.False(LineCopy.IsLineCopy(["Text"], "{\"isFromEmptySelection\":\"true\"}"));
        Assert.False(LineCopy.IsLineCopy(["Text"], "{broken"));
    }

    [Fact]
    public void ChromiumCustomDataIsReadWholeOrNotAtAll()
    {
        // Each entry is a character count, UTF-16 text, and two bytes of padding when the count is
        // odd, so the next entry starts on a four-byte boundary.
        static byte[] Entry(string text) => [.. BitConverter.GetBytes(text.Length), .. Encoding.Unicode.GetBytes(text), .. new byte[text.Length % 2 * 2]];
        // The leading 2 is the number of key and value pairs.
        byte[] payload = [.. BitConverter.GetBytes(2), .. Entry("a"), .. Entry("bb"), .. Entry("key"), .. Entry("value")];
        byte[] data = [.. BitConverter.GetBytes(payload.Length), .. payload];

        Assert.Equal(new Dictionary<string, string> { ["a"] = "bb", ["key"] = "value" }, ChromiumCustomData.Parse(data));
        // Cutting four bytes while the length header still claims the full payload gives an empty
        // result.
        Assert.Empty(ChromiumCustomData.Parse(data[..^4]));
        // A header that matches the shortened payload still fails, because the last entry is
        // incomplete.
        Assert.Empty(ChromiumCustomData.Parse([.. BitConverter.GetBytes(payload.Length - 4), .. payload[..^4]]));
    }

    [Fact]
    public async Task TheTargetGateRefusesBlockedWindowsAndFocusWithoutText()
    {
        var probe = new FakeProbe();
        var gate = new TargetGate(probe, TimeProvider.System);
        var refused = new List<string>();
        gate.Refused = refused.Add;
        var fullScreen = probe.Facts with { Window = FakeProbe.Screen, CursorShowing = false, ShowsCaret = false };

        Assert.True(gate.AdmitsWindow());
        probe.Facts = probe.Facts with { WindowClass = "CASCADIA_HOSTING_WINDOW_CLASS", Executable = "WindowsTerminal.exe" };
        Assert.False(gate.AdmitsWindow());
        probe.Facts = fullScreen with { Notification = NotificationState.QuietTime };
        Assert.False(gate.AdmitsWindow());
        // A cursor clip equal to the window's box is refused as a game.
        probe.Facts = fullScreen with { Clip = new PixelBox(0, 0, 1280, 720), Window = new PixelBox(0, 0, 1280, 720) };
        Assert.False(gate.AdmitsWindow());
        probe.Facts = fullScreen;
        Assert.True(await gate.AdmitsFocus());
        probe.Answer = Task.FromResult<FocusFacts?>(new FocusFacts(50000, false, null));
        Assert.False(await gate.AdmitsFocus());
        probe.Answer = new TaskCompletionSource<FocusFacts?>().Task;
        // A focus answer that never completes ends in a refusal instead of hanging.
        Assert.False(await gate.AdmitsFocus());
        probe.Facts = fullScreen with { ShowsCaret = true };
        Assert.True(await gate.AdmitsFocus());

        // The refusal reasons arrive in order, and the admitted steps add none.
        Assert.Equal(["window:terminal", "window:fullscreen", "window:game", "focus:50000", "focus:none"], refused);
        Assert.False(FocusRule.TakesPaste(new FocusFacts(FocusRule.Edit, true, true), true));
        Assert.True(FocusRule.TakesPaste(new FocusFacts(FocusRule.Document, false, null), false));
        Assert.True(FocusRule.TakesPaste(null, true));
    }

    sealed class FakeStickyKeys : IStickyKeys
    {
        public uint Flags = 0x6;
        public uint Stored_ = 0x6;
        public uint? Read() => Flags;
        public bool Set(uint flags) { Flags = flags; return true; }
        public uint? Stored() => Stored_;
    }

    [Fact]
    public void StickyKeysHotkeyIsClearedForASecondTapAndPutBackAfter()
    {
        var system = new FakeStickyKeys();
        var now = 0.0;
        // Time is a double in seconds that the test moves by hand before each step.
        var cover = new StickyKeysCover(system, _ => false, () => now, () => true);
        var press = new TriggerInput.Trigger(TriggerSide.Right, true, false);
        var release = press with { IsDown = false };

        // A first tap on its own leaves the flags unchanged.
        cover.Handle(press, false, null!);
        now = 0.1; cover.Handle(release, false, null!);
        Assert.Equal(0x6u, system.Flags);
        now = 0.2; cover.Handle(press, true, null!);
        // The second press clears the 0x4 bit, leaving 0x2.
        Assert.Equal(0x2u, system.Flags);
        now = 0.3; cover.Handle(release, false, new Gesture.DoubleTap(TriggerSide.Right));
        cover.Tick();
        Assert.Equal(0x2u, system.Flags);
        // The flags are restored only once Back has passed since the double tap, and then no
        // further tick is scheduled.
        now = 0.3 + StickyKeysCover.Back;
        cover.Tick();
        Assert.Equal(0x6u, system.Flags);
        Assert.Null(cover.NextTick);

        // The store taking on the cover's own cleared value is no other writer: the flag goes back.
        now = 0.4; cover.Handle(press, true, null!);
        Assert.Equal(0x2u, system.Flags);
        // A store holding exactly the cleared value is the cover's own write, so the flags are
        // still restored.
        system.Stored_ = 0x2;
        now = 2; cover.Tick();
        Assert.Equal(0x6u, system.Flags);
        Assert.Null(cover.NextTick);

        // Another writer's stored value, with the hotkey flag, is left alone.
        now = 2.1; cover.Handle(press, true, null!);
        Assert.Equal(0x2u, system.Flags);
        system.Stored_ = 0xE;
        now = 4; cover.Tick();
        Assert.Equal(0x2u, system.Flags);
        Assert.Null(cover.NextTick);
    }

    [Fact]
    public void ErrorReportsLoseTokensAddressesAndHomeFolders()
    {
        var scrubbed = SentryScrubber.Scrub(
            "Bearer abc.def GET /cb?code=123&zipcode=9 eyJa.eyJb.sig ada@example.com C:\\Users\\ada\\app /Users/ada/x");

        // Only an exact code query parameter is redacted, so zipcode keeps its value; both Windows
        // and Unix home folder names are hidden.
        Assert.Equal("Bearer <redacted> GET /cb?code=<redacted>&zipcode=9 <redacted> <redacted> C:\\Users\\<redacted>\\app /Users/<redacted>/x", scrubbed);
        // A tag holding an email address is dropped entirely rather than redacted.
        Assert.Equal(new Dictionary<string, string> { ["platform"] = "windows" },
            SentryScrubber.Tags([new("platform", "windows"), new("email", "ada@example.com")]));
    }
}
