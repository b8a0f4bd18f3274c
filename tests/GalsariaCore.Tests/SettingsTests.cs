namespace Galsaria.Core.Tests;

/// <summary>The preferences file, the writer that edits it, and the operational log.</summary>
public class SettingsTests
{
    [Fact]
    public async Task PreferencesAreSavedThroughTheWriterAndReadBack()
    {
        using var rig = new Rig();
        var path = Path.Combine(rig.Folder, "preferences.json");
        Assert.Equal((Lining.Standard, new Language("en-US"), new Language("fr")),
            (rig.Preferences.Lining, rig.Preferences.PrimaryLanguage, rig.Preferences.SecondaryLanguage));
        Assert.Equal(Language.Pinned, rig.Preferences.TranslateMenu.Shown);
        var writer = new PreferencesWriter(rig.Preferences);
        var edits = new List<Exception?>();
        writer.Edited += edits.Add;

        writer.Edit(preferences =>
        {
            preferences.Lining = Lining.All[^1];
            preferences.TurnOffIn = ["Code.exe"];
            preferences.ActionsOff = new HashSet<GestureAction> { GestureAction.TranslateInto };
            preferences.RewriteMenu = preferences.RewriteMenu.With(RewriteStyle.Professional, false);
            preferences.TranslateMenu = preferences.TranslateMenu.With(new Language("ja"), true);
            preferences.PrimaryLanguage = new Language("fr");
            preferences.WelcomeSeen = true;
        });
        await writer.Flush();
        var read = Preferences.Load(path, ["de-DE"]);

        Assert.Equal([null], edits);
        Assert.True(File.Exists(path));
        Assert.Equal(Lining.All[^1], read.Lining);
        Assert.Equal(["Code.exe"], read.TurnOffIn);
        Assert.True(read.IsOff("code.EXE"));
        Assert.False(read.IsOn(GestureAction.TranslateInto));
        Assert.Equal([RewriteStyle.Concise, RewriteStyle.Clearer, RewriteStyle.Email], read.RewriteMenu.Shown);
        Assert.Equal(new Language("ja"), read.TranslateMenu.Shown[^1]);
        Assert.Equal((new Language("fr"), new Language("en-US")), read.TranslatePair);
        Assert.True(read.WelcomeSeen);
        Assert.False(read.Paused);
    }

    [Fact]
    public async Task AFailedSaveReachesTheWriterAsTheErrorSettingsShowAndABadFileGivesTheDefaults()
    {
        using var rig = new Rig();
        var blocker = Path.Combine(rig.Folder, "file");
        File.WriteAllText(blocker, "");
        var preferences = Preferences.Load(Path.Combine(blocker, "preferences.json"), ["fr-CA"]);
        var writer = new PreferencesWriter(preferences);
        var edits = new List<Exception?>();
        writer.Edited += edits.Add;

        writer.Edit(p => p.Paused = true);
        await writer.Flush();
        File.WriteAllText(Path.Combine(rig.Folder, "bad.json"), "{ not json");
        var fallback = Preferences.Load(Path.Combine(rig.Folder, "bad.json"), ["fr-CA"]);

        Assert.IsAssignableFrom<IOException>(Assert.Single(edits));
        Assert.Equal((new Language("fr"), new Language("en-US")), fallback.TranslatePair);
    }

    [Fact]
    public void TheLogRollsIntoAtMostFiveFiles()
    {
        using var rig = new Rig();
        var log = new RollingFileLog(rig.Folder, TimeProvider.System, maxFileBytes: 300);
        for (var i = 0; i < 40; i++)
            log.Write(LogLevel.Info, "rewrite", "job.paste", LogField.Of("n", i), LogField.Of("app", "notepad.exe"));
        Assert.True(log.Flush(TimeSpan.FromSeconds(5)));

        var files = Directory.GetFiles(rig.Folder, "galsaria*.log").Select(Path.GetFileName).Order().ToList();
        Assert.Equal(["galsaria.1.log", "galsaria.2.log", "galsaria.3.log", "galsaria.4.log", "galsaria.log"], files);
        Assert.All(files, file => Assert.InRange(new FileInfo(Path.Combine(rig.Folder, file!)).Length, 1, 300));
        var last = File.ReadAllLines(Path.Combine(rig.Folder, "galsaria.log"))[^1];
        Assert.Matches("^\\{\"ts\":\"[0-9T:.-]+Z\",\"level\":\"info\",\"cat\":\"rewrite\",\"event\":\"job.paste\",\"n\":39,\"app\":\"notepad.exe\"\\}$", last);
    }
}
