namespace Galsaria.Shell;

using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Galsaria.Chip;
using Galsaria.Core;
using Galsaria.Input;
using Galsaria.Settings;
using Galsaria.Text;
using Galsaria.Welcome;
using Velopack;

/// <summary>
/// The start: creates the program's parts and joins them, with all interface work on this
/// application's dispatcher. The server's address is a setting: the GALSARIA_SERVER environment
/// variable, else the GalsariaServer metadata built into the assembly. GALSARIA_DEVELOPER_TOKEN,
/// when set, is the bearer in place of a signed-in account.
/// </summary>
internal sealed class App : Application
{
    [STAThread]
    public static void Main()
    {
        // Velopack's install and update hooks run first, and may end the process.
        VelopackApp.Build().Run();
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
#pragma warning disable WPF0001 // the Fluent theme gives the views their styles and brushes
        app.ThemeMode = ThemeMode.System;
#pragma warning restore WPF0001
        app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/Galsaria;component/src/Resources.xaml") });
        app.Startup += (_, _) => app.Begin();
        app.Run();
    }

    /// <summary>The environment variable <paramref name="variable"/>, else the assembly metadata <paramref name="metadata"/>.</summary>
    private static string? Setting(string variable, string metadata) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } value ? value
        : typeof(App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(each => each.Key == metadata)?.Value;

    private void Begin()
    {
        if (!Uri.TryCreate(Setting("GALSARIA_SERVER", "GalsariaServer"), UriKind.Absolute, out var server))
        {
            MessageBox.Show(ShellWords.Get("NoServer"), "Galsaria");
            Shutdown();
            return;
        }
        var ui = Dispatcher;
        var clock = TimeProvider.System;
        var informational = typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
#if DEBUG
        var version = new AppVersion("Galsaria", informational, isDebug: true);
#else
        var version = new AppVersion("Galsaria", informational, isDebug: false);
#endif
        var reporter = SentryReporter.Start(informational, isOff: false);
        DispatcherUnhandledException += (_, e) => SentryReporter.Capture(e.Exception, "dispatcher");
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception error) SentryReporter.Capture(error, "appdomain");
            SentryReporter.Flush(TimeSpan.FromSeconds(2));
        };
        TaskScheduler.UnobservedTaskException += (_, e) => SentryReporter.Capture(e.Exception, "task");

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galsaria");
        var log = new RollingFileLog(Path.Combine(folder, "logs"), clock);
        string[] languages = [CultureInfo.CurrentUICulture.Name];
        var preferences = Preferences.Load(Path.Combine(folder, "preferences.json"), languages);
        var writer = new PreferencesWriter(preferences, log);

        // With a developer token there is no account: the token is the bearer.
        var transport = new SocketsHttpHandler();
        var token = Environment.GetEnvironmentVariable("GALSARIA_DEVELOPER_TOKEN") is { Length: > 0 } developer ? developer : null;
        var account = token is null ? new Account(server, new FileCredentialStore(Path.Combine(folder, "session")), transport, languages, clock) : null;
        var model = account is null
            ? new GalsariaServerModel(server, transport, _ => Task.FromResult(token!), languages, clock)
            : new GalsariaServerModel(server, transport, _ => account.AccessToken(), languages, clock,
                account.DiscardAccessToken, () => _ = account.Warm());
        var os = Environment.OSVersion.Version;
        var metrics = ClientMetrics.Create(server, transport,
            account is null ? _ => Task.FromResult<string?>(token) : ClientMetrics.BearerOf(account),
            languages, clock, informational ?? "", [os.Major, os.Minor, os.Build]);

        var clipboard = new SystemClipboard();
        var probe = new TargetProbe();
        var gate = new TargetGate(probe, clock) { Refused = reason => log.Write(LogLevel.Info, "target", "target.refused", LogField.Of("reason", reason)) };
        var foreground = new ForegroundProbe();
        var queue = new JobQueue(model, preferences, new SelectionClipboard(clipboard, foreground, probe, log),
            new ChipHost(ui, () => preferences.Lining), foreground, gate, clock, log, metrics);

        // A hold is admitted where a double tap would run: not Galsaria's own window, not turned off, and a window and focus that take text.
        Task<bool> Admits() => foreground.Current() is { IsOwn: false } front && !preferences.IsOff(front.Executable) && gate.AdmitsWindow()
            ? gate.AdmitsFocus() : Task.FromResult(false);
        var listener = new GestureListener(log);
        var hold = new LongPress(queue.Choices, Admits, () => preferences.Lining, listener.CloseMenu,
            rewrite => Task.Run(() => queue.Run(rewrite)), Anchor.Selection, () => { });
        var guard = new StickyKeysGuard(() => !preferences.IsOff(foreground.Current().Executable), log);

        var launch = new LaunchAtLogin(new RegistryRunKey());
        var signIn = account is null ? null : new SignIn(account);
        WelcomeHost? welcome = null;
        var settings = new SettingsHost(ui, preferences, writer, account!, signIn!, launch, server, version, () => welcome!.Open());
        welcome = new WelcomeHost(ui, preferences, writer, account!, signIn!, launch, listener);
        account?.OnStateChange(state => ui.BeginInvoke(() => { settings.Take(state); welcome.Take(state); }));

        // The listener's thread hands gestures to the welcome while it is in front, else double
        // taps to the queue and holds to the hold menu.
        listener.OnGesture = gesture =>
        {
            if (welcome.IsListeningNow) ui.BeginInvoke(() => welcome.Heard(gesture));
            else if (gesture is Gesture.DoubleTap) Task.Run(() => queue.Handle(gesture));
            else ui.BeginInvoke(() => hold.Handle(gesture));
        };
        listener.OnMenuOpen = (side, number) => ui.BeginInvoke(() =>
        {
            if (welcome.IsListeningNow) welcome.MenuOpened(side, number);
            else hold.Open(side, number);
        });
        // Menu numbers are never reused, so each menu acts only on its own keys.
        listener.OnMenuKey = (number, action) => ui.BeginInvoke(() => { welcome.MenuKey(number, action); hold.Key(number, action); });
        listener.OnPress = () => ui.BeginInvoke(() => { welcome.Pressed(); hold.Pressed(); });
        listener.OnInput = (input, firstTapPending, gesture) => guard.Handle(input, firstTapPending, gesture!);
        listener.OnUnheard = () =>
        {
            guard.Unheard();
            ui.BeginInvoke(() => { welcome.Unheard(); hold.Disarm(); });
        };
        listener.OnKeyEvent = (key, scanCode, extended, at) =>
        {
            if (welcome.IsListeningNow) ui.BeginInvoke(() => welcome.Key(key, scanCode, extended, at));
        };
        listener.OnMouseInterrupt = _ =>
        {
            if (welcome.IsListeningNow) ui.BeginInvoke(welcome.Interrupt);
        };
        listener.OnFirstTap = () => Task.Run(queue.Prewarm);
        listener.OnReinstalled = () => metrics?.RecordHookStall();
        listener.Start();

        TrayIcon? tray = null;
        Updates? updates = null;
        void Quit()
        {
            welcome.Quitting();
            settings.Close();
            tray?.Dispose();
            writer.Flush().Wait(TimeSpan.FromSeconds(2));
            listener.Dispose();
            guard.Dispose();
            clipboard.Dispose();
            metrics?.Flush().Wait(TimeSpan.FromSeconds(2));
            metrics?.Dispose();
            log.Flush(TimeSpan.FromSeconds(1));
            SentryReporter.Flush(TimeSpan.FromSeconds(2));
            reporter.Dispose();
            Shutdown();
        }
        if (VelopackFeed.Installed() is { } feed)
            updates = new Updates(ui, feed, version, metrics, () => queue.IsBusy, () => settings.IsOpen || welcome.IsOpen, Quit);

        TrayMenu? menu = null;
        IReadOnlyList<IReadOnlyList<TrayEntry>> Entries() =>
        [
            [new("Version", version.MenuTitle, null)],
            [
                new("Settings", ShellWords.Get("TraySettings"), () => settings.Open(SettingsPane.General)),
                new("Welcome", ShellWords.Get("TrayWelcome"), () => welcome.Open()),
                preferences.Paused
                    ? new("Resume", ShellWords.Get("TrayResume"), () => writer.Edit(p => p.Paused = false))
                    : new("Pause", ShellWords.Get("TrayPause"), () => writer.Edit(p => p.Paused = true)),
                new("Updates", ShellWords.Get("TrayCheckForUpdates"), updates is { CanCheck: true } ? updates.CheckNow : null),
            ],
            [new("Quit", ShellWords.Get("TrayQuit"), Quit)],
        ];
        tray = new TrayIcon(version.Name, WelcomeLook.Of(Lining.Standard.Icon.C), () =>
        {
            if (menu is { IsOpenOrJustClosed: true }) return;
            menu = new TrayMenu(version.Name, Entries());
            menu.ShowAtPointer();
        });

        _ = account?.Restore();
        if (!preferences.WelcomeSeen) welcome.Open();
    }
}
