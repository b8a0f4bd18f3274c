namespace Galsaria.Core.Tests;

/// <summary>The update rules: when to check, join, install or skip, when an install may run, and the notes.</summary>
public class UpdateTests
{
    [Fact]
    public void AManualCheckJoinsARunningOneAndEarnsTheInstall()
    {
        var flow = new UpdateFlow<string>();

        Assert.Equal(UpdateStep.Check, flow.Ask(UpdateCheckKind.Background));
        Assert.Equal(UpdateStep.Skip, flow.Ask(UpdateCheckKind.Background));
        Assert.Equal(UpdateStep.Join, flow.Ask(UpdateCheckKind.Manual));
        Assert.False(flow.CanCheck);
        Assert.True(flow.Downloaded("2.0.0"));
        Assert.Equal(UpdateStep.Install, flow.Ask(UpdateCheckKind.Manual));
        Assert.Equal(UpdateStep.Skip, flow.Ask(UpdateCheckKind.Background));
        Assert.False(flow.Recover("1.9.0"));
    }

    [Fact]
    public void ABackgroundCheckEndsQuietlyAndAPendingUpdateIsRecovered()
    {
        var flow = new UpdateFlow<string>();
        Assert.Equal(UpdateStep.Check, flow.Ask(UpdateCheckKind.Background));
        Assert.False(flow.Ended());
        Assert.Equal(UpdateStep.Check, flow.Ask(UpdateCheckKind.Manual));
        Assert.True(flow.Ended());
        Assert.True(flow.Recover("2.0.0"));
        Assert.Equal("2.0.0", flow.Staged);
    }

    [Fact]
    public void AnInstallWaitsForIdleOrAwayWithNothingBusyAndNoWindow()
    {
        Assert.False(new UpdateInstallMoment.Tick(TimeSpan.FromMinutes(9)).AllowsInstall(false, false));
        Assert.True(new UpdateInstallMoment.Tick(UpdateInstallMoment.IdleThreshold).AllowsInstall(false, false));
        Assert.True(new UpdateInstallMoment.Away().AllowsInstall(false, false));
        Assert.False(new UpdateInstallMoment.Away().AllowsInstall(true, false));
        Assert.False(new UpdateInstallMoment.Away().AllowsInstall(false, true));
        Assert.Equal(TimeSpan.FromMilliseconds(20), UpdateInstallMoment.IdleDuration(uint.MaxValue - 9, 10));
    }

    [Fact]
    public void ReleaseNotesReadAsPlainHeadingsBulletsAndParagraphs()
    {
        var notes = ReleaseNotes.Read("## Fixes ##\r\n- **Faster** paste\n1. See [the docs](https://example.com)\n\n" +
            "A paragraph\nwrapped &amp; <b>bold</b>\n```\ncode\n```\n![Image](https://example.com/a.png)");

        Assert.Equal<NotesBlock>([
            new NotesBlock.Heading("Fixes"),
            new NotesBlock.Bullet("Faster paste"),
            new NotesBlock.Bullet("See the docs"),
            new NotesBlock.Paragraph("A paragraph wrapped & bold"),
            new NotesBlock.Paragraph("code"),
            new NotesBlock.Paragraph("Image"),
        ], notes);
    }
}
