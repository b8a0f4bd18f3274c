/*
 * Builds and runs a settings window whose panes are rebuilt in code from an immutable SettingsView
 * snapshot, with each pane rebuilt in full on every render. A user change goes through Change,
 * which swaps the snapshot at once, queues the matching edit on the PreferencesWriter and
 * re-renders. The writer's Edited callback reloads the snapshot from the preferences only when the
 * pending count shows no queued edits, so a reload does not replace a snapshot that still has
 * edits waiting. Every control is registered under its automation id in _byId, which lets
 * FocusLater restore focus by id after a rebuild. Account, launch-at-login and system events
 * update state fields and then take the same rendering path on the UI dispatcher.
 */
using System.IO;
using System.Windows.Automation;
using System.Windows.Controls;
using Galsaria.Core;
using Galsaria.Shell;

namespace Galsaria.Settings;

/// <summary>
/// The settings window: its panes are built in code, changes show at once and go to the
/// preferences writer, and every control can be found again by its automation id.
/// </summary>
sealed class SettingsHost
{
    /// <summary>
    /// Width in device-independent units handed to each KeyboardDrawing that KeyboardCard builds
    /// for the Translate and Rewrite panes.
    /// </summary>
    const double KeyboardWidth = 300;

    /// <summary>
    /// Automation id to element, filled by Id. RenderPane drops every id not starting with
    /// "Settings.", RenderNotices forgets the four notice ids before rebuilding them, and closing
    /// the window clears it all. Find reads it to turn a focus target back into a live control.
    /// </summary>
    readonly Dictionary<string, System.Windows.IInputElement> _byId = new();
    readonly System.Windows.Threading.Dispatcher _ui;
    readonly Preferences _preferences;
    readonly PreferencesWriter _writer;
    readonly Account _account;
    readonly SignIn _signIn;
    readonly LaunchAtLogin _launch;
    readonly AppVersion _version;
    readonly Action _openWelcome;
    /// <summary>
    /// Built once from the server address and used for the tooltip host and the browser target of
    /// both account links.
    /// </summary>
    readonly Uri _accountPage;
    /// <summary>
    /// Passed to every TurnOffInList.Added call, both when adding apps and when filtering the
    /// running-apps menu.
    /// </summary>
    readonly string _ownExecutable;

    SettingsWindow _window;
    SettingsView _view;
    SettingsPane _pane;
    /// <summary>
    /// Number of edits queued on the writer whose callbacks have not yet finished. The UI thread
    /// increments it and the writer's callback decrements it, hence Interlocked and Volatile. While
    /// it is above zero, Open and Edited keep the local snapshot instead of reloading from the
    /// preferences.
    /// </summary>
    int _pending;
    bool _saveFailed;
    /// <summary>
    /// Whether the paused notice existed after the last RenderNotices, so it is announced only when
    /// it first appears.
    /// </summary>
    bool _pausedShown;
    /// <summary>
    /// Same as _pausedShown, for the save-failed notice.
    /// </summary>
    bool _failedShown;
    string _signInFailure;
    /// <summary>
    /// True from the moment a new failure arrives until SignedOut has queued its announcement once,
    /// so a later rebuild shows the text without reading it out again.
    /// </summary>
    bool _signInFailureNew;
    /// <summary>
    /// Set by Shown and consumed by the next RenderPane, which then scrolls to the top instead of
    /// keeping the previous offset.
    /// </summary>
    bool _paneShown;
    /// <summary>
    /// Starts open. Shown also resets it to open, and the Translate flag to closed, each time a
    /// pane is shown.
    /// </summary>
    bool _rewriteHiddenOpen = true;
    AccountState _accountState;
    LaunchAtLoginState _launchState;
    string _startupFailure;
    bool _translateHiddenOpen;
    bool _signingOut;
    /// <summary>
    /// Look the keyboard picture was drawn with, or null when the current pane has no picture. The
    /// system-preference handler compares it with the current look.
    /// </summary>
    KeyboardLook _keyboardLook;
    /// <summary>
    /// Automation id that FocusLater will focus next. Null means nothing is waiting.
    /// </summary>
    string _focusNext;

    public SettingsHost(System.Windows.Threading.Dispatcher ui, Preferences preferences,
        PreferencesWriter writer, Account account, SignIn signIn, LaunchAtLogin launch,
        Uri server, AppVersion version, Action openWelcome)
    {
        _version = version;
        _openWelcome = openWelcome;
        _ui = ui;
        _preferences = preferences;
        _writer = writer;
        _account = account;
        _signIn = signIn;
        _launch = launch;
        // The leading slash makes "/account" an absolute path, so it replaces any path on the
        // server address and keeps its scheme and host.
        _accountPage = new Uri(server, "/account");
        // Environment.ProcessPath can be null, and Path.GetFileName then returns null, so the
        // fixed name stands in.
        _ownExecutable = Path.GetFileName(Environment.ProcessPath) ?? "Galsaria.exe";
        _view = SettingsView.Of(preferences);
        // Null when there is no account object. Account then shows the developer-token card.
        _accountState = account?.State;
        // Each handler below posts its work with BeginInvoke, so it runs on the UI thread whatever
        // thread raises the event.
        writer.Edited += error => _ui.BeginInvoke(() => Edited(error));
        if (signIn != null)
            signIn.Failed += failure => _ui.BeginInvoke(() =>
            {
                // A null failure clears the message. A non-null one marks it as new so SignedOut
                // announces it once.
                _signInFailure = failure;
                _signInFailureNew = failure != null;
                RenderPane(SettingsPane.Account);
            });
        // Swatches, NumberKey and the border brushes read HighContrast while the controls are
        // built, so a contrast switch needs a full re-render to pick the new colours.
        System.Windows.SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(System.Windows.SystemParameters.HighContrast))
                return;
            _ui.BeginInvoke(Render);
        };
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (e.Category != Microsoft.Win32.UserPreferenceCategory.General)
                return;
            _ui.BeginInvoke(() =>
            {
                // The pane is rebuilt only when it shows a keyboard picture whose look no longer
                // equals what KeyboardLook.Settings returns now. Panes without a picture have
                // _keyboardLook null and are skipped.
                if (_keyboardLook is { } look && look != KeyboardLook.Settings())
                    RenderPane(_pane);
            });
        };
    }

    void Account(StackPanel pane)
    {
        pane.Children.Add(Parts.Header(SettingsWords.Get("Account"), isFirst: true));
        // A null account maps to null, and a null state matches the same null case. Either way the
        // developer-token card appears, SignedIn gets its own card, and any other state falls to
        // the signed-out card.
        switch (_account is null ? null : _accountState)
        {
            case null: DeveloperToken(pane); break;
            case AccountState.SignedIn state: SignedIn(pane, state); break;
            default: SignedOut(pane); break;
        }
    }

    void DeveloperToken(StackPanel pane)
    {
        var token = Id(Parts.Body(SettingsWords.Get("DeveloperToken")), "Account.DeveloperToken");
        // The value text alone would be read without context, so its automation name joins the row
        // label and the value.
        AutomationProperties.SetName(token, $"{SettingsWords.Get("Account")}, {SettingsWords.Get("DeveloperToken")}");
        var column = new StackPanel();
        column.Children.Add(Parts.Row(Parts.Label(SettingsWords.Get("Account")), token));
        column.Children.Add(Parts.Secondary(SettingsWords.Get("DeveloperTokenBody")));
        pane.Children.Add(Parts.Card(column));
    }

    void SignedOut(StackPanel pane)
    {
        var status = Id(Parts.Body(SettingsWords.Get("NotSignedIn")), "Account.Status");
        var signIn = Id(new System.Windows.Controls.Button { Content = SettingsWords.Get("SignIn") }, "Account.SignIn");
        // With no SignIn object the button is still shown but the click does nothing.
        signIn.Click += (_, _) => _signIn?.Run();
        var column = new StackPanel();
        column.Children.Add(Parts.Row(Parts.Label("", null, status), signIn));
        var why = Parts.Secondary(SettingsWords.Get("WhyAccount"));
        why.Margin = new System.Windows.Thickness(0, 4, 0, 0);
        column.Children.Add(why);
        // The failure text comes from the SignIn.Failed handler and stays on every rebuild until a
        // later failure event sets it to null.
        if (_signInFailure is { } failure)
        {
            var failedText = Id(Parts.Secondary(failure), "Account.SignInFailed");
            column.Children.Add(Warned(failedText, live: true));
            // It is announced only on the first render after the failure arrived, because the flag
            // is cleared straight after.
            AnnounceLater(failedText, _signInFailureNew);
            _signInFailureNew = false;
        }
        if (_account?.CredentialsLeftInStore == true)
            column.Children.Add(Warned(Id(Parts.Secondary(SettingsWords.Get("CredentialsLeft")), "Account.CredentialsLeft"), false));
        pane.Children.Add(Parts.Card(column));
    }

    void SignedIn(StackPanel pane, AccountState.SignedIn state)
    {
        // A missing email shows a placeholder, and the automation name then uses the row label
        // form instead of the "signed in as" sentence.
        var known = state.Email ?? SettingsWords.Get("UnknownEmail");
        var email = Id(Parts.Body(known), "Account.Status");
        AutomationProperties.SetName(email,
            state.Email is null ? $"{SettingsWords.Get("SignedInAsRow")}, {known}"
            : SettingsWords.Format("SignedInAs", known));
        var column = new StackPanel();
        column.Children.Add(Parts.Row(Parts.Label(SettingsWords.Get("SignedInAsRow")), email));
        // Maps each known access level to an icon and a word key. An unrecognised value gets the
        // question icon and the UnknownAccess key. Only Waitlist uses the pause icon and adds the
        // extra waitlist sentence below.
        var (mark, note) = state.Access switch
        {
            Access.Waitlist => (Parts.Pause, "Waitlist"),
            Access.Tester => (Parts.Completed, "Tester"),
            Access.Admin => (Parts.Completed, "Admin"),
            Access.User => (Parts.Completed, "User"),
            _ => (Parts.Question, "UnknownAccess")
        };
        var access = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        access.Children.Add(Parts.Icon(mark, 14));
        var noted = Id(Parts.Body(SettingsWords.Get(note)), "Account.Access");
        noted.Margin = new System.Windows.Thickness(8, 0, 0, 0);
        AutomationProperties.SetName(noted, SettingsWords.Format("AccessIs", SettingsWords.Get(note)));
        access.Children.Add(noted);
        column.Children.Add(Parts.Row(Parts.Label(SettingsWords.Get("Access")), access));
        if (state.Access == Access.Waitlist)
            column.Children.Add(Id(Parts.Secondary(SettingsWords.Get("WaitlistBody")), "Account.Waitlist"));
        pane.Children.Add(Parts.Card(column));

        var keys = new StackPanel();
        keys.Children.Add(Parts.Row(Parts.Label(SettingsWords.Get("Passkeys")), Link("Account.ManagePasskeys", SettingsWords.Get("ManagePasskeys"))));
        // The left margin separates the sign-out button from the delete link that sits before it
        // in the same horizontal row.
        var signOut = Id(new System.Windows.Controls.Button { Content = SettingsWords.Get("SignOut"), Margin = new System.Windows.Thickness(16, 0, 0, 0) }, "Account.SignOut");
        signOut.Click += (_, _) => SignOut(signOut);
        var links = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        links.Children.Add(Link("Account.DeleteAccount", SettingsWords.Get("DeleteAccount")));
        links.Children.Add(signOut);
        keys.Children.Add(Parts.Row(Parts.Label(SettingsWords.Get("Account")), links));
        var pageBody = Parts.Secondary(SettingsWords.Get("AccountPageBody"));
        pageBody.Margin = new System.Windows.Thickness(0, 4, 0, 0);
        keys.Children.Add(pageBody);
        pane.Children.Add(Parts.Header(SettingsWords.Get("Passkeys"), isFirst: false));
        pane.Children.Add(Parts.Card(keys));
    }

    TextBlock Link(string id, string title)
    {
        // An icon-font glyph after the title marks the link as opening outside the app. The
        // leading space keeps it off the title text.
        var run = new System.Windows.Documents.Run($" {Parts.OpenInNewWindow}")
        {
            FontSize = 12
        };
        run.SetResourceReference(System.Windows.Documents.TextElement.FontFamilyProperty, "Galsaria.Icons");
        var link = Id(new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(title))
        {
            ToolTip = SettingsWords.Format("OpensInBrowser", _accountPage.Host)
        }, id);
        link.Inlines.Add(run);
        // The name is set to the bare title so screen readers skip the glyph run.
        AutomationProperties.SetName(link, title);
        // Both account links open the same account page; only their ids and titles differ.
        link.Click += (_, _) => Launch(_accountPage.AbsoluteUri);
        return new TextBlock(link) { VerticalAlignment = System.Windows.VerticalAlignment.Center };
    }

    void SignOut(System.Windows.Controls.Button button)
    {
        var account = _account;
        if (account is null) return;
        // The button stays disabled until Take rebuilds the Account pane with the new state.
        button.IsEnabled = false;
        _signingOut = true;   // focus the not-signed-in state's button when it comes back
        // The result is not awaited. The account later reports its new state through Take, which
        // is where the pane changes.
        _ = Task.Run(account.SignOut);
    }

    static System.Windows.Controls.Grid Warned(TextBlock text, bool live)
    {
        // Assertive live text is read as soon as it changes. Only the sign-in failure passes live
        // as true; the credentials warning is static.
        if (live)
            AutomationProperties.SetLiveSetting(text, AutomationLiveSetting.Assertive);
        return Parts.WarningLine(text, new System.Windows.Thickness(0, 6, 0, 0));
    }

    void General(StackPanel pane)
    {
        pane.Children.Add(Parts.Header(SettingsWords.Get("General"), isFirst: true));
        pane.Children.Add(Parts.Card(StartAtSignIn()));
        pane.Children.Add(Parts.Card(Tour()));
        pane.Children.Add(Parts.Header(SettingsWords.Get("Appearance"), isFirst: false));
        pane.Children.Add(Parts.Card(Parts.Row(Parts.Label(SettingsWords.Get("Lining")), Swatches())));
        pane.Children.Add(Parts.Header(SettingsWords.Get("TurnOffIn"), isFirst: false));
        pane.Children.Add(TurnOffIn());
        pane.Children.Add(Parts.Header(SettingsWords.Get("About"), isFirst: false));
        pane.Children.Add(Parts.Card(Version()));
    }

    StackPanel StartAtSignIn()
    {
        var label = SettingsWords.Get("StartAtSignIn");
        // Any state except Off, including OffInWindows, shows the switch as on.
        var toggle = Id(Parts.Switch(label, null, _launchState != LaunchAtLoginState.Off, SetLaunch), "General.StartAtSignIn");
        var column = new StackPanel();
        column.Children.Add(Parts.Row(Parts.Label(label), toggle));
        if (_launchState == LaunchAtLoginState.OffInWindows)
        {
            var sentence = Id(Parts.Secondary(SettingsWords.Get("StartupOff")), "General.StartupOff");
            var note = Parts.WarningLine(sentence, new System.Windows.Thickness(0, 4, 12, 0));
            note.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            var openButton = Id(new System.Windows.Controls.Button { Content = SettingsWords.Get("OpenStartupSettings") }, "General.OpenStartupSettings");
            // Opens the Windows startup-apps page through the shell. Launch ignores the case where
            // nothing handles the scheme.
            openButton.Click += (_, _) => Launch("ms-settings:startupapps");
            column.Children.Add(Parts.Row(note, openButton));
        }
        // Set by SetLaunch when Set throws and cleared when a later Set succeeds or a new window
        // is created.
        if (_startupFailure is { } startupFailure)
        {
            var notice = Id(Parts.Secondary(startupFailure), "General.StartupFailed");
            notice.Margin = new System.Windows.Thickness(0, 4, 0, 0);
            AutomationProperties.SetLiveSetting(notice, AutomationLiveSetting.Assertive);
            column.Children.Add(notice);
            AnnounceLater(notice, isNew: true);
        }
        return column;
    }

    System.Windows.Controls.Grid Tour()
    {
        var welcome = Id(new System.Windows.Controls.Button { Content = SettingsWords.Get("Welcome") }, "General.Welcome");
        AutomationProperties.SetName(welcome, SettingsWords.Get("Welcome"));
        AutomationProperties.SetHelpText(welcome, SettingsWords.Get("TourBody"));
        welcome.Click += (_, _) => _openWelcome();
        var label = Parts.Label(SettingsWords.Get("Tour"), SettingsWords.Get("TourBody"));
        return Parts.Row(label, welcome);
    }

    System.Windows.Controls.Grid Version()
    {
        var label = Parts.Label(SettingsWords.Get("Version"), _version.Display);
        // Gives the value text inside the label its own id, so it can be found or focused
        // separately from the caption.
        Id((System.Windows.Controls.TextBlock)label.Children[1], "General.Version");
        var copy = Id(new System.Windows.Controls.Button { Content = SettingsWords.Get("Copy") }, "General.CopyVersion");
        AutomationProperties.SetName(copy, SettingsWords.Get("CopyVersion"));
        copy.Click += (_, _) => CopyVersion();
        return Parts.Row(label, copy);
    }

    /// <summary>
    /// Any exception from the clipboard is caught and dropped, so a failed copy leaves no message.
    /// </summary>
    void CopyVersion()
    {
        try
        {
            System.Windows.Clipboard.SetText(_version.Display);
        }
        catch
        {
        }
    }

    NamedGroup Swatches()
    {
        // The group gets the row's name, so assistive tools read the swatches as one named set.
        var row = new NamedGroup { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        AutomationProperties.SetName(row, SettingsWords.Get("Lining"));
        var linings = Lining.All;
        foreach (var lining in linings)
        {
            var name = SettingsWords.Get(lining.Id);
            var swatch = new System.Windows.Controls.RadioButton
            {
                GroupName = "Lining", ToolTip = name, IsChecked = lining.Id == _view.Lining.Id,
                Background = Cloth(lining), Foreground = Brush(Lining.Ink(lining.Icon.C)),
                Tag = System.Windows.SystemParameters.HighContrast
                    ? System.Windows.SystemColors.WindowTextBrush
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(46, 0, 0, 0))
            };
            var control = Id(swatch, "General.Lining." + lining.Id);
            control.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "Galsaria.Swatch");
            swatch.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty,
                System.Windows.SystemParameters.HighContrast
                    ? System.Windows.SystemColors.HighlightBrushKey : "TextFillColorPrimaryBrush");
            // Only the selected swatch is a tab stop, so Tab enters the group once and the arrows
            // move within it.
            control.IsTabStop = lining.Id == _view.Lining.Id;
            AutomationProperties.SetName(control, name);
            // Checked fires when a swatch is clicked. PickLining ignores the lining that is
            // already chosen, so the check set during build causes no edit.
            swatch.Checked += (_, _) => PickLining(lining);
            row.Children.Add(control);
        }
        // The arrow keys move between swatches, wrapping at either end.
        row.PreviewKeyDown += (_, e) =>
        {
            var direction = e.Key is System.Windows.Input.Key.Right or System.Windows.Input.Key.Down ? 1
                : e.Key is System.Windows.Input.Key.Left or System.Windows.Input.Key.Up ? -1 : (int?)null;
            if (direction is not { } arrow)
                return;
            e.Handled = true;
            // Starts from the lining in the snapshot rather than the focused swatch. With four
            // linings, Left on index 0 gives (0 - 1 + 4) % 4 = 3, the last one.
            var index = linings.ToList().FindIndex(lining => lining.Id == _view.Lining.Id);
            // PickLining re-renders with focus on the new swatch's id, so the arrows move focus as
            // well as the choice.
            PickLining(linings[(index + arrow + linings.Count) % linings.Count]);
        };
        return row;
    }

    void PickLining(Lining lining)
    {
        // Returns early for the current lining, so re-checking a swatch queues no edit.
        if (lining.Id == _view.Lining.Id) return;
        Change(_view with { Lining = lining }, p => p.Lining = lining, "General.Lining." + lining.Id);
    }

    static System.Windows.Media.Brush Cloth(Lining lining)
    {
        // Plain linings are a solid brush of the icon colour. Striped ones tile that colour with
        // the shared stripe colour.
        var bottom = Brush(lining.Icon.C);
        if (!lining.IsStriped) return bottom;
        var pattern = new System.Windows.Media.DrawingGroup();
        // The 6 by 6 tile is filled with the stripe colour, then its left half is painted over
        // with the base colour, giving 3-unit bands that the 45 degree rotation turns diagonal.
        pattern.Children.Add(new System.Windows.Media.GeometryDrawing(
            Brush(Lining.Stripe), null, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 6, 6))));
        pattern.Children.Add(new System.Windows.Media.GeometryDrawing(
            bottom, null, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 3, 6))));
        var brush = new System.Windows.Media.DrawingBrush(pattern) { TileMode = System.Windows.Media.TileMode.Tile, Viewport = new System.Windows.Rect(0, 0, 6, 6), ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute };
        brush.Transform = new System.Windows.Media.RotateTransform(45);
        // Frozen brushes cannot change and can be shared across elements and threads.
        brush.Freeze();
        return brush;
    }

    static System.Windows.Media.SolidColorBrush Brush(Rgb rgb)
    {
        // Hex is read as 0xRRGGBB. For 0x3366CC the shifts give red 0x33, green 0x66 and blue
        // 0xCC, since the byte cast keeps only the low 8 bits.
        var brush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb((byte)(rgb.Hex >> 16), (byte)(rgb.Hex >> 8), (byte)rgb.Hex));
        brush.Freeze();
        return brush;
    }

    StackPanel TurnOffIn()
    {
        var column = new StackPanel();
        var body = Parts.Secondary(SettingsWords.Get("TurnOffInBody"));
        body.Margin = new System.Windows.Thickness(0, 0, 0, 8);
        column.Children.Add(body);
        var rows = new StackPanel();
        // An empty list gets a placeholder row, so the card still has a first item and a focus
        // target.
        if (_view.TurnOffIn.Count == 0)
        {
            var empty = Id(Parts.Body(SettingsWords.Get("NoApps")), "General.TurnOffIn.Empty");
            rows.Children.Add(Parts.Row(empty, null));
        }
        foreach (var executable in _view.TurnOffIn)
            rows.Children.Add(AppRow(executable));

        var add = Id(new System.Windows.Controls.Button(), "General.AddApp");
        var text = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        text.Children.Add(new TextBlock { Text = SettingsWords.Get("AddApp"), VerticalAlignment = System.Windows.VerticalAlignment.Center });
        var chevron = Parts.Icon(Parts.ChevronDown, 10);
        chevron.Margin = new System.Windows.Thickness(8, 0, 0, 0);
        text.Children.Add(chevron);
        add.Content = text;
        AutomationProperties.SetName(add, SettingsWords.Get("AddApp"));
        add.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        add.Margin = new System.Windows.Thickness(0, 8, 0, 0);
        add.Click += (_, _) => AddAppMenu(add);
        rows.Children.Add(add);
        column.Children.Add(Parts.Card(rows));
        return column;
    }

    System.Windows.Controls.Grid AppRow(string executable)
    {
        // Lowercasing the name in both ids means names that differ only in case map to the same
        // id.
        var lowered = executable.ToLowerInvariant();
        var path = RunningApps.PathOf(executable);
        // When no path is found for the executable, its file name doubles as the display name and
        // the second line is left out.
        var name = path is null ? executable : RunningApps.NameOf(path);
        var column = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var icon = path is null ? null : RunningApps.IconOf(path);
        if (icon is not null)
            column.Children.Add(new System.Windows.Controls.Image { Source = icon, Width = 20, Height = 20, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        else
            column.Children.Add(Parts.Icon(Parts.App, 20));
        var text = new StackPanel { Margin = new System.Windows.Thickness(12, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        text.Children.Add(Id(Parts.Body(name), "General.TurnOffIn." + lowered));
        if (path is not null)
            text.Children.Add(Parts.Secondary(executable));
        column.Children.Add(text);
        // The remove button's accessible name includes the app's display name, so each row's
        // button is told apart.
        var remove = Id(Parts.GlyphButton(Parts.Cancel, SettingsWords.Format("Remove", name), () => RemoveApp(executable)), "General.TurnOffIn.Remove." + lowered);
        return Parts.Row(column, remove, 44);
    }

    void AddApp(IEnumerable<string> executables)
    {
        var next = _view.TurnOffIn;
        // Added is applied to each name in turn. Comparing counts afterwards shows whether
        // anything was really added; if not, no edit is queued.
        foreach (var executable in executables)
            next = TurnOffInList.Added(next, executable, _ownExecutable);
        if (next.Count == _view.TurnOffIn.Count) return;
        Change(_view with { TurnOffIn = next }, p => p.TurnOffIn = next, "General.AddApp");
    }

    void RemoveApp(string executable)
    {
        var current = _view.TurnOffIn;
        // The lookup ignores case so the position matches however the name was typed. Removing "b"
        // from [a, b, c] finds position 1, and since 2 < 3 focus moves to c's remove button.
        // Removing c, or a name not found, sends focus to the Add button.
        var position = current.ToList().FindIndex(name => string.Equals(name, executable, StringComparison.OrdinalIgnoreCase));
        var focus = position >= 0 && position + 1 < current.Count
            ? "General.TurnOffIn.Remove." + current[position + 1].ToLowerInvariant() : "General.AddApp";
        // Focus is chosen before the removal because the next row's name must come from the list
        // as it was.
        var next = TurnOffInList.Removed(current, executable);
        Change(_view with { TurnOffIn = next }, p => p.TurnOffIn = next, focus);
    }

    void AddAppMenu(System.Windows.Controls.Button add)
    {
        var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = add, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // A running app is offered only if Added would grow the list, which drops names already
        // listed and any that Added refuses.
        foreach (var app in RunningApps.Now())
            if (TurnOffInList.Added(_view.TurnOffIn, app.Executable, _ownExecutable).Count != _view.TurnOffIn.Count)
            {
                var item = new System.Windows.Controls.MenuItem { Header = app.Name, Icon = RunningApps.IconOf(app.Path) is { } source
                    ? new System.Windows.Controls.Image { Source = source, Width = 16, Height = 16 } : null };
                AutomationProperties.SetAutomationId(item, "General.AddApp." + app.Executable.ToLowerInvariant());
                AutomationProperties.SetName(item, app.Name);
                item.Click += (_, _) => AddApp([app.Executable]);
                menu.Items.Add(item);
            }
        // The separator is added only when at least one running app was offered, so the menu never
        // starts with a rule above Browse.
        if (menu.Items.Count > 0)
            menu.Items.Add(new System.Windows.Controls.Separator());
        var browse = new System.Windows.Controls.MenuItem { Header = SettingsWords.Get("Browse") };
        AutomationProperties.SetAutomationId(browse, "General.AddApp.Browse");
        browse.Click += (_, _) => Browse();
        menu.Items.Add(browse);
        // The menu is rebuilt and attached on every click, so its list reflects the apps running
        // at that moment.
        add.ContextMenu = menu;
        menu.IsOpen = true;
    }

    void Browse()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = SettingsWords.Get("BrowseTitle"),
            Filter = SettingsWords.Get("Apps") + " (*.exe)|*.exe",
            Multiselect = true, CheckFileExists = true
        };
        // ShowDialog returns a nullable bool, so only an explicit true adds files. Only the file
        // names are kept, and OfType drops any null that Path.GetFileName returns.
        if (dialog.ShowDialog(_window) == true)
            AddApp(dialog.FileNames.Select(Path.GetFileName).OfType<string>());
    }

    static void Launch(string target)
    {
        // Shell execution lets the target be a web address or a settings URI. The returned
        // process, if any, is disposed at once. A Win32Exception, raised when nothing handles the
        // target, is dropped.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true })?.Dispose(); }
        catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Language names are shown and sorted by the current UI culture.
    /// </summary>
    static System.Globalization.CultureInfo Ui => System.Globalization.CultureInfo.CurrentUICulture;

    ValueComboBox LanguageBox(string id, string name, Language selected, Action<Language> pick)
    {
        var box = Id(new ValueComboBox { MinWidth = 220, IsTextSearchEnabled = true, VerticalAlignment = System.Windows.VerticalAlignment.Center }, id);
        AutomationProperties.SetName(box, name);
        // Items are sorted by their display name in the UI culture, and the selected language's
        // item is selected while the list is built.
        foreach (var lang in LanguageNames.ByName(Language.All, Ui))
        {
            var label = LanguageNames.Name(lang, Ui);
            var item = new ComboBoxItem { Content = label, Tag = lang };
            AutomationProperties.SetName(item, label);
            box.Items.Add(item);
            if (lang == selected) box.SelectedItem = item;
        }
        // The selection at build time, restored when the list is closed with Escape. A change
        // rebuilds the pane, so the box is rebuilt with a fresh value.
        var chosen = box.SelectedItem;
        var applied = selected;   // the language last handed to pick
        var cancelled = false;
        // Forwards a language only when it differs from the last one handed on, so repeated
        // selection events for one choice call pick once.
        void choose(Language now)
        {
            if (now == applied) return;
            applied = now;
            pick(now);
        }
        // Each opening starts with no Escape recorded.
        box.DropDownOpened += (_, _) => cancelled = false;
        // In the closed box, paging and arrow keys open the list rather than stepping through it.
        box.PreviewKeyDown += (_, e) =>
        {
            if (box.IsDropDownOpen)
            {
                // While open, the keys drive the list itself. Escape is remembered so
                // DropDownClosed can tell a cancel from a commit.
                cancelled |= e.Key == System.Windows.Input.Key.Escape;
                return;
            }
            // This range of Key values also includes Home and End, which fall between PageUp and
            // Down in the enum.
            if (e.Key is >= System.Windows.Input.Key.PageUp and <= System.Windows.Input.Key.Down)
            {
                box.IsDropDownOpen = true;
                e.Handled = true;
            }
        };
        // Typing into the closed box opens the list, so text search moves through an open list.
        box.PreviewTextInput += (_, _) => box.IsDropDownOpen = true;
        // Over the closed box the wheel scrolls the pane instead of changing the language.
        box.PreviewMouseWheel += (_, e) =>
        {
            if (box.IsDropDownOpen)
                return;
            if (_window is not { } window)
                return;
            e.Handled = true;
            // A fresh MouseWheel event raised on the pane's scroll viewer makes the pane scroll as
            // if the wheel had moved over empty space.
            var pane = window.PaneArea;
            var forwarded = new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = System.Windows.UIElement.MouseWheelEvent, Source = box
            };
            pane.RaiseEvent(forwarded);
        };
        box.SelectionChanged += (_, _) =>
        {
            // Selections made while the list is open are ignored here and handled on close. A
            // change while closed is posted, so pick runs after the selection event finishes.
            if (!box.IsDropDownOpen && (box.SelectedItem as ComboBoxItem)?.Tag is Language now)
                _ui.BeginInvoke(() => choose(now));
        };
        // Posted so the box has settled its final selection before it is read.
        box.DropDownClosed += (_, _) => _ui.BeginInvoke(() =>
        {
            if (cancelled)
                box.SelectedItem = chosen;   // an Esc shows the language it still has
            else if ((box.SelectedItem as ComboBoxItem)?.Tag is Language now)
                choose(now);
        });
        return box;
    }

    void PickPrimary(Language language)
    {
        // Choosing the secondary language as primary swaps the two. With primary English and
        // secondary French, picking French as primary makes English the secondary.
        var secondary = language == _view.Secondary ? _view.Primary : _view.Secondary;
        Change(_view with { Primary = language, Secondary = secondary },
            p => { p.PrimaryLanguage = language; }, "Translate.Primary");
    }

    void PickSecondary(Language language)
    {
        // The mirror of PickPrimary: picking the current primary as secondary swaps them.
        var primary = language == _view.Primary ? _view.Secondary : _view.Primary;
        Change(_view with { Primary = primary, Secondary = language },
            p => { p.SecondaryLanguage = language; }, "Translate.Secondary");
    }

    System.Windows.Controls.Grid Example(string id, string from, string to, string sentence = null)
    {
        var text = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        text.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "BodyTextBlockStyle");
        Parts.Primary(text);
        text.Inlines.Add(new System.Windows.Documents.Run(from));
        var arrow = new System.Windows.Documents.Run($"  {Parts.Arrow}  ")
        {
            FontSize = 12
        };
        arrow.SetResourceReference(System.Windows.Documents.TextElement.FontFamilyProperty, "Galsaria.Icons");
        text.Inlines.Add(arrow);
        text.Inlines.Add(new System.Windows.Documents.Run(to));
        // Screen readers get a spoken sentence instead of the arrow glyph. The caller's sentence
        // wins, otherwise the GoesTo format is used.
        AutomationProperties.SetName(text, sentence ?? SettingsWords.Format("GoesTo", from, to));
        return Parts.Row(Id(text, id), null, 32);
    }

    // The rows set the menu's order from the top, their check boxes whether an item shows.
    // Hidden items live under the expander and can rejoin.
    void Menu<T>(StackPanel pane, string side, MenuArrangement<T> menu,
        Func<T, string> code, Func<T, string> name, Func<T, string> summary,
        Func<IReadOnlyList<T>, IReadOnlyList<T>> hiddenOrder, string sentence, string emptySentence,
        string hiddenKey, Func<bool> isOpen, Action<bool> open,
        Func<MenuArrangement<T>, SettingsView> view, Action<Preferences, MenuArrangement<T>> assign)
    {
        // Every menu edit goes through Change with the snapshot built by view and the preference
        // setter built from assign.
        void change(MenuArrangement<T> next, string focus)
        {
            Change(view(next), preferences => assign(preferences, next), focus);
        }
        // The caller sets the order of the hidden list: languages sort by name, rewrite styles
        // keep their order.
        var hidden = hiddenOrder(menu.Hidden);
        // Focus target used when the last visible or hidden item moves away. The expander's Loaded
        // handler points it at the expander's header toggle.
        var header = side + ".Hidden.Header";
        if (menu.Shown.Count == 0)
            pane.Children.Add(Parts.WarningLine(Id(Parts.Secondary(emptySentence), side + ".Menu.Empty"), new System.Windows.Thickness(0, 0, 0, 8)));
        else
        {
            var intro = Parts.Secondary(sentence);
            intro.Margin = new System.Windows.Thickness(0, 0, 0, 8);
            pane.Children.Add(intro);
        }
        if (menu.Shown.Count > 0)
        {
            var rows = new StackPanel();
            for (var at = 0; at < menu.Shown.Count; at++)
            {
                var item = menu.Shown[at];
                var position = at;
                var itemCode = code(item);
                var title = name(item);
                // Focus after hiding goes to the next shown item's check box, else the previous
                // one, else the hidden section's header. With [A, B, C], hiding C focuses B;
                // hiding the only item focuses the header.
                var after = at + 1 < menu.Shown.Count ? side + ".Show." + code(menu.Shown[at + 1])
                    : at > 0 ? side + ".Show." + code(menu.Shown[at - 1]) : header;
                var show = ShowBox(side, itemCode, title, summary(item), shown: true, toggle: () => change(menu.With(item, isShown: false), after));
                // The item moves from position p to p - 1. From 1 it lands at 0, where its up
                // button is disabled, so focus goes to its down button; from 2 it lands at 1 and
                // keeps its up button.
                var up = Id(Parts.GlyphButton(Parts.ChevronUp, SettingsWords.Format("MoveUp", title), () => change(menu.Moved(item, -1), position - 1 > 0 ? side + ".Up." + itemCode : side + ".Down." + itemCode)), side + ".Up." + itemCode);
                up.IsEnabled = at > 0;
                // The item moves from p to p + 1, where its down button stays enabled only if p +
                // 2 < Count. With three items, moving from 0 keeps focus on down; moving from 1
                // reaches the end, so focus goes to up.
                var down = Id(Parts.GlyphButton(Parts.ChevronDown, SettingsWords.Format("MoveDown", title), () => change(menu.Moved(item, 1), position + 2 < menu.Shown.Count ? side + ".Down." + itemCode : side + ".Up." + itemCode)), side + ".Down." + itemCode);
                down.IsEnabled = at < menu.Shown.Count - 1;
                var trailing = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                // A badge appears only when NumberKey returns a value for the item.
                if (menu.NumberKey(item) is { } key)
                    trailing.Children.Add(NumberKey(side, itemCode, key));
                up.Margin = new System.Windows.Thickness(12, 0, 4, 0);
                trailing.Children.Add(up);
                trailing.Children.Add(down);
                rows.Children.Add(Parts.Row(show, trailing, 44));
            }
            pane.Children.Add(Parts.Card(rows));
        }
        // With nothing hidden, no expander is built.
        if (hidden.Count == 0) return;
        var inside = new StackPanel { Margin = new System.Windows.Thickness(0, 4, 0, 0) };
        for (var at = 0; at < hidden.Count; at++)
        {
            var item = hidden[at];
            var after = at + 1 < hidden.Count ? side + ".Show." + code(hidden[at + 1])
                : at > 0 ? side + ".Show." + code(hidden[at - 1]) : header;
            inside.Children.Add(Parts.Row(ShowBox(side, code(item), name(item), summary(item), shown: false, toggle: () => change(menu.With(item, isShown: true), after)), null, 36));
        }
        var expander = new System.Windows.Controls.Expander
        {
            Header = SettingsWords.Format(hiddenKey, hidden.Count), IsExpanded = isOpen(),
            Content = inside, Focusable = false, Margin = new System.Windows.Thickness(0, 4, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
        };
        // Tab from the rows above lands on the expander's first control, not on its border.
        this.Id(expander, side + ".Hidden");
        AutomationProperties.SetName(expander, SettingsWords.Format(hiddenKey, hidden.Count));
        expander.Expanded += (_, _) => open(true);
        expander.Collapsed += (_, _) => open(false);
        // The header toggle exists only once the template has been applied, so it is looked up on
        // Loaded and stored under the header id that FocusLater may need.
        expander.Loaded += (_, _) => { if (FirstToggle(expander) is { } firstToggle) _byId[header] = firstToggle; };
        pane.Children.Add(expander);
    }

    System.Windows.Controls.CheckBox ShowBox(string side, string code, string title, string summary, bool shown, Action toggle)
    {
        System.Windows.Controls.CheckBox box;
        // A dimmer sentence under the title, where one is set.
        object content = title;
        if (summary is not null)
        {
            var column = new StackPanel();
            column.Children.Add(Parts.Body(title));
            column.Children.Add(Parts.Secondary(summary));
            content = column;
        }
        box = this.Id(new System.Windows.Controls.CheckBox { Content = content, IsChecked = shown, VerticalAlignment = System.Windows.VerticalAlignment.Center }, side + ".Show." + code);
        AutomationProperties.SetName(box, SettingsWords.Format("Show", title));
        // Click fires only on user action, unlike Checked and Unchecked, so setting IsChecked
        // during build queues no edit.
        box.Click += (_, _) => toggle();
        return box;
    }

    System.Windows.Controls.Border NumberKey(string side, string code, int number)
    {
        // The invariant culture keeps the digits the same whatever the user's number format.
        var key = Id(new TextBlock { Text = number.ToString(System.Globalization.CultureInfo.InvariantCulture), FontSize = 12, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center }, side + ".Key." + code);
        AutomationProperties.SetName(key, SettingsWords.Format("NumberKey", number));
        Parts.Primary(key);
        var badge = new System.Windows.Controls.Border { MinWidth = 22, Height = 22, CornerRadius = new System.Windows.CornerRadius(4), BorderThickness = new System.Windows.Thickness(1), Child = key, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // In high contrast the border uses the system window-text colour; otherwise it uses the
        // theme stroke brush.
        badge.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, System.Windows.SystemParameters.HighContrast ? System.Windows.SystemColors.WindowTextBrushKey : "ControlStrokeColorDefaultBrush");
        return badge;
    }

    static System.Windows.Controls.Primitives.ToggleButton FirstToggle(System.Windows.DependencyObject parent)
    {
        // Walks the visual tree depth first and returns the first ToggleButton reached, or null if
        // there is none.
        for (var at = 0; at < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); at++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, at);
            if (child is System.Windows.Controls.Primitives.ToggleButton toggle)
                return toggle;
            if (FirstToggle(child) is { } found)
                return found;
        }
        return null;
    }

    void Translate(StackPanel pane)
    {
        // With double-tap translation still on, the empty-menu warning adds a sentence that the
        // gesture still works.
        var doubleTapOn = !_view.ActionsOff.Contains(Core.GestureAction.Translate);
        pane.Children.Add(KeyboardCard("Translate", TriggerSide.Left));
        pane.Children.Add(Parts.Header(SettingsWords.Get("Gestures"), isFirst: false));
        pane.Children.Add(Gesture("Translate", "DoubleTap", "TranslateDoubleTap", Core.GestureAction.Translate));
        pane.Children.Add(Gesture("Translate", "Hold", "TranslateHold", Core.GestureAction.TranslateInto));

        pane.Children.Add(Parts.Header(SettingsWords.Get("Languages"), isFirst: false));
        var column = new StackPanel();
        column.Children.Add(Parts.Row(Parts.Label(SettingsWords.Get("Primary")), LanguageBox("Translate.Primary", SettingsWords.Get("Primary"), _view.Primary, PickPrimary)));
        column.Children.Add(Parts.Row(Parts.Label(SettingsWords.Get("Secondary")), LanguageBox("Translate.Secondary", SettingsWords.Get("Secondary"), _view.Secondary, PickSecondary)));
        pane.Children.Add(Parts.Card(column));

        pane.Children.Add(Parts.Header(SettingsWords.Get("WhatDoubleTapDoes"), isFirst: false));
        // Names for the example rows come from the snapshot, so they follow a language change as
        // soon as the pane re-renders.
        var from = LanguageNames.Name(_view.Primary, Ui);
        var to = LanguageNames.Name(_view.Secondary, Ui);
        var panel = new StackPanel();
        panel.Children.Add(Example("Translate.Example.Primary", SettingsWords.Format("LanguageText", from), to));
        panel.Children.Add(Example("Translate.Example.Other", SettingsWords.Get("AnyOtherLanguage"), from));
        panel.Children.Add(Example("Translate.Example.Revert", SettingsWords.Get("SecondDoubleTap"), SettingsWords.Get("YourOriginalText"), SettingsWords.Get("RevertSentence")));
        pane.Children.Add(Parts.Card(panel));
        pane.Children.Add(Parts.Header(SettingsWords.Get("TranslateMenu"), isFirst: false));
        Menu(pane, "Translate", _view.TranslateMenu, l => l.Code, l => LanguageNames.Name(l, Ui), _ => null, hid => LanguageNames.ByName(hid, Ui),
            SettingsWords.Get("TranslateMenuBody"),
            SettingsWords.Get("TranslateMenuEmpty") + (doubleTapOn ? " " + SettingsWords.Get("TranslateStill") : ""),
            "HiddenLanguages", () => _translateHiddenOpen, opened => _translateHiddenOpen = opened,
            menu => _view with { TranslateMenu = menu },
            (preferences, menu) => preferences.TranslateMenu = menu);
    }

    void Rewrite(StackPanel pane)
    {
        var doubleTapOn = !_view.ActionsOff.Contains(Core.GestureAction.Correct);
        pane.Children.Add(KeyboardCard("Rewrite", TriggerSide.Right));
        pane.Children.Add(Parts.Header(SettingsWords.Get("Gestures"), isFirst: false));
        pane.Children.Add(Gesture("Rewrite", "DoubleTap", "RewriteDoubleTap", Core.GestureAction.Correct));
        pane.Children.Add(Gesture("Rewrite", "Hold", "RewriteHold", Core.GestureAction.RewriteAs));

        pane.Children.Add(Parts.Header(SettingsWords.Get("WhatDoubleTapCorrects"), isFirst: false));
        pane.Children.Add(Parts.Card(Parts.Row(Parts.Body(SettingsWords.Get("Corrects")), null)));
        pane.Children.Add(Parts.Header(SettingsWords.Get("RewriteMenu"), isFirst: false));
        // Styles use their camel-cased enum name as the id code, their chip word as the title and
        // a summary sentence. The hidden list keeps its given order.
        Menu(pane, "Rewrite", _view.RewriteMenu, StyleCode, s => Chip.Words.Get(s.ToString()), s => SettingsWords.Get($"{s}Summary"), hid => hid,
            SettingsWords.Get("RewriteMenuBody"),
            SettingsWords.Get("RewriteMenuEmpty") + (doubleTapOn ? " " + SettingsWords.Get("RewriteStill") : ""),
            "HiddenStyles", () => _rewriteHiddenOpen, opened => _rewriteHiddenOpen = opened,
            menu => _view with { RewriteMenu = menu },
            (preferences, menu) => preferences.RewriteMenu = menu);
    }

    // The keyboard's picture, with the trigger side marked.
    System.Windows.Controls.Border KeyboardCard(string side, TriggerSide marked)
    {
        var words = new KeyboardWords(SettingsWords.Get("Keyboard"), SettingsWords.Get("KeyboardMarkedLeft"), SettingsWords.Get("KeyboardMarkedRight"));
        // Remembered so a later system preference change can tell whether the picture drawn here
        // is out of date.
        _keyboardLook = KeyboardLook.Settings();
        var picture = new KeyboardDrawing(_keyboardLook, words, marked, KeyboardWidth) { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new System.Windows.Thickness(0, 4, 0, 4) };
        AutomationProperties.SetAutomationId(picture, side + ".Keyboard");
        var card = Parts.Card(picture);
        card.Margin = new System.Windows.Thickness(0, 8, 0, 4);
        return card;
    }

    /// <summary>
    /// Lowercases the first letter of the enum name, so a style named Formal gets the code
    /// "formal".
    /// </summary>
    static string StyleCode(RewriteStyle style) => System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(style.ToString());

    // Each gesture row carries its own switch; a gesture switched off is kept in ActionsOff.
    System.Windows.Controls.Border Gesture(string side, string name, string description, GestureAction action)
    {
        var sentence = SettingsWords.Get(name);
        var explanation = SettingsWords.Get(description);
        var id = side + "." + name;
        var toggle = Id(Parts.Switch(sentence, explanation, !_view.ActionsOff.Contains(action), on =>
        {
            // A new set is built each time, so the snapshot being replaced keeps its own
            // ActionsOff. Switching on removes the action, switching off adds it.
            var next = on
                ? _view.ActionsOff.Where(each => each != action).ToHashSet()
                : new HashSet<GestureAction>(_view.ActionsOff) { action };
            // Focus goes back to the same switch after the pane is rebuilt.
            Change(_view with { ActionsOff = next }, p => p.ActionsOff = next, id);
        }), id);
        return Parts.Card(Parts.Row(Parts.Label(sentence, explanation), toggle));
    }

    public bool IsOpen => _window is not null;

    public void Open(SettingsPane pane, bool fromLab = false)
    {
        // Only the first Open builds the window. It starts with focus meant for the selected tab
        // and kicks off an account restore in the background.
        if (_window is null)
        {
            _window = Create();
            _focusNext = SelectedTabOf(pane);
            // While edits are still queued, the snapshot that holds them is kept instead of
            // reloading preferences that do not have them yet.
            _view = Volatile.Read(ref _pending) == 0 ? SettingsView.Of(_preferences) : _view;
            if (_account is not null)
                _ = Task.Run(_account.Restore);
        }
        // Select renders the pane either directly or through the tab strip's selection event.
        Select(pane);
        _window.Show();
        // Show alone does not restore a minimised window, so its state is reset before Activate.
        if (_window.WindowState == System.Windows.WindowState.Minimized)
            _window.WindowState = System.Windows.WindowState.Normal;
        _window.Activate();
        if (_focusNext is not null)
            FocusLater();
    }

    public void Close()
    {
        _window?.Close();
    }

    // The account's state changed; the account pane is rebuilt to show it.
    public void Take(AccountState state)
    {
        _accountState = state;
        // Only a sign-out this window started moves focus to the Sign in button. Other state
        // changes keep whatever focus RenderPane finds.
        if (state is AccountState.SignedOut && _signingOut)
        {
            _signingOut = false;
            _focusNext = "Account.SignIn";
        }
        // RenderPane returns early unless the Account pane is the one showing.
        RenderPane(SettingsPane.Account);
    }

    SettingsWindow Create()
    {
        var window = new SettingsWindow { Title = SettingsWords.Get("WindowTitle") };
        // Tabs follow the order Enum.GetValues returns. Select sets SelectedIndex to (int)pane, so
        // the two match only while the enum values run 0, 1, 2 in order.
        foreach (SettingsPane pane in Enum.GetValues<SettingsPane>())
        {
            var tab = new System.Windows.Controls.TabItem { Header = SettingsWords.Get(pane.ToString()), Tag = pane };
            AutomationProperties.SetAutomationId(tab, $"Settings.Tab.{pane}");
            window.TabStrip.Items.Add(tab);
        }
        window.TabStrip.SelectionChanged += (_, e) =>
        {
            // SelectionChanged is a routed event that bubbles up from nested selectors, so only
            // the strip's own changes are handled.
            if (e.OriginalSource != window.TabStrip) return;
            if (window.TabStrip.SelectedItem is System.Windows.Controls.TabItem { Tag: SettingsPane pane } tab)
            {
                // Focus on a tab follows the selected tab.
                if (System.Windows.Input.FocusManager.GetFocusedElement(window) is System.Windows.Controls.TabItem focused && focused != tab)
                    System.Windows.Input.FocusManager.SetFocusedElement(window, tab);
                Shown(pane);
            }
        };
        // Each activation rereads the launch-at-login state and redraws the General pane if it
        // changed.
        window.Activated += (_, _) => ReadLaunchAgain();
        window.Closed += (_, _) =>
        {
            // A stale window's close leaves a newer window's state alone.
            if (_window == window)
            {
                _window = null;
                _byId.Clear();
            }
        };
        // Read once when the window is created. Any startup failure message from an earlier window
        // is cleared.
        _launchState = ReadLaunch();
        _startupFailure = null;
        return window;
    }

    void Select(SettingsPane pane)
    {
        var strip = _window.TabStrip;
        // Selecting the already selected index raises no SelectionChanged, so Shown is called
        // directly.
        if (strip.SelectedIndex == (int)pane)
            Shown(pane);
        else
            strip.SelectedIndex = (int)pane;
    }

    void Shown(SettingsPane pane)
    {
        _pane = pane;
        _translateHiddenOpen = false;
        _rewriteHiddenOpen = true;
        // Showing a pane rereads the launch state, so General always opens with the current value.
        _launchState = ReadLaunch();
        _paneShown = true;
        Render();
    }

    // The window shows its changes at once; the writer applies them to the preferences.
    void Change(SettingsView next, Action<Preferences> change, string focus)
    {
        // The window reflects the change at once, before the writer has run the edit.
        _view = next;
        _focusNext = focus;
        // Incremented before Edit so the count is already positive if the edit's callback runs at
        // once. The finally block lowers it even when change throws.
        Interlocked.Increment(ref _pending);
        _writer.Edit(preferences =>
        {
            try { change(preferences); }
            finally { Interlocked.Decrement(ref _pending); }
        });
        // Render rebuilds both the notices and the pane, so a change to Paused shows up in the
        // notice area too.
        Render();
    }

    void TryAgain()
    {
        // Queues a bare save of the preferences, so the Edited callback sets or clears the
        // save-failed notice again.
        Interlocked.Increment(ref _pending);
        _writer.Edit(preferences =>
        {
            try { preferences.Save(); }
            finally { Interlocked.Decrement(ref _pending); }
        });
    }

    // The writer finished an edit; error tells whether saving it failed.
    void Edited(Exception error)
    {
        // Null clears the failure flag, and file or permission errors set it. Any other error
        // leaves the flag as it was.
        _saveFailed = error switch
        {
            null => false,
            System.IO.IOException or UnauthorizedAccessException => true,
            _ => _saveFailed
        };
        var refreshed = false;   // the file on disk, when nothing of ours is waiting to reach it
        // Only when no edits of ours are queued does the file's view replace the local one. If it
        // looks the same, the pane is not rebuilt, which keeps its controls and focus.
        if (Volatile.Read(ref _pending) == 0)
        {
            var fresh = SettingsView.Of(_preferences);
            refreshed = !fresh.ShowsTheSame(_view);
            _view = fresh;
        }
        RenderNotices();
        if (refreshed)
            RenderPane(_pane);
    }

    void Render()
    {
        RenderNotices();
        RenderPane(_pane);
    }

    void RenderNotices()
    {
        if (_window is not { } window) return;
        // Read before the rebuild, since clearing the area removes any focused notice button.
        var hadFocus = window.NoticeArea.IsKeyboardFocusWithin;
        var host = window.NoticeArea;
        host.Children.Clear();
        // The notice ids are dropped before being registered again, so an id whose notice is gone
        // cannot be found.
        Forget("Settings.Paused", "Settings.Paused.Resume", "Settings.SaveFailed", "Settings.SaveFailed.TryAgain");

        TextBlock pausedText = null;
        System.Windows.Controls.TextBlock failedText = null;
        if (_view.Paused)
        {
            pausedText = Id(new TextBlock { Text = SettingsWords.Get("Paused") }, "Settings.Paused");
            AutomationProperties.SetHelpText(pausedText, SettingsWords.Get("PausedBody"));
            AutomationProperties.SetLiveSetting(pausedText, AutomationLiveSetting.Polite);
            var resume = Id(new System.Windows.Controls.Button { Content = SettingsWords.Get("Resume") }, "Settings.Paused.Resume");
            // Resuming focuses the selected tab, since the notice holding the Resume button
            // disappears in the rebuild.
            resume.Click += (_, _) => Change(_view with { Paused = false }, p => p.Paused = false, SelectedTab());
            host.Children.Add(Parts.Notice(Parts.Pause, isCritical: false, pausedText, SettingsWords.Get("PausedBody"), resume));
        }
        if (_saveFailed)
        {
            failedText = Id(new TextBlock { Text = SettingsWords.Get("SaveFailed") }, "Settings.SaveFailed");
            AutomationProperties.SetLiveSetting(failedText, AutomationLiveSetting.Assertive);
            var again = Id(new System.Windows.Controls.Button { Content = SettingsWords.Get("TryAgain") }, "Settings.SaveFailed.TryAgain");
            again.Click += (_, _) => TryAgain();
            host.Children.Add(Parts.Notice(Parts.Warning, isCritical: true, failedText, null, again));
        }

        // Removing a notice must not leave focus stranded.
        if (hadFocus && !host.IsKeyboardFocusWithin)
        {
            // The selected tab is used only when no other target is already waiting.
            _focusNext ??= SelectedTab();
            FocusLater();
        }
        // A notice is announced only when it was absent on the previous render, so rebuilding a
        // notice that stays up is silent.
        AnnounceLater(pausedText, !_pausedShown);
        AnnounceLater(failedText, !_failedShown);
        _pausedShown = pausedText is not null;
        _failedShown = failedText is not null;
    }

    void RenderPane(SettingsPane pane)
    {
        // A rebuild for a pane that is not showing, or with no window, does nothing.
        if (_window is not { } window || pane != _pane) return;

        // Remember the control the pane rebuild may yank away.
        var keep = System.Windows.Input.Keyboard.FocusedElement as System.Windows.DependencyObject;
        // The focused control's automation id is kept only when focus was inside the pane, so it
        // can be focused again in the rebuilt controls.
        var kept = keep is not null && window.PaneArea.IsKeyboardFocusWithin
            ? AutomationProperties.GetAutomationId(keep) : null;

        var content = new StackPanel { Margin = new System.Windows.Thickness(24, 0, 24, 24) };
        // The list is copied first because the dictionary cannot be changed while it is
        // enumerated.
        foreach (var id in _byId.Keys.Where(id => !id.StartsWith("Settings.", StringComparison.Ordinal)).ToList())
            _byId.Remove(id);   // this pane's controls only; the notices above keep theirs
        _keyboardLook = null;
        switch (pane)
        {
            case SettingsPane.General: General(content); break;
            case SettingsPane.Translate: Translate(content); break;
            case SettingsPane.Rewrite: Rewrite(content); break;
            case SettingsPane.Account: Account(content); break;
        }
        // A rebuild of the same pane keeps its scroll offset, while a newly shown pane starts at
        // 0.
        var scrollTo = _paneShown ? 0 : window.PaneArea.VerticalOffset;   // changing pages starts at the top
        _paneShown = false;
        window.PaneArea.Content = content;
        // The first layout pass gives the new content its size, so the scroll offset can be
        // applied. The second applies that offset before focus is placed.
        window.UpdateLayout();
        window.PaneArea.ScrollToVerticalOffset(scrollTo);
        window.UpdateLayout();
        AutomationProperties.SetName(window.PaneArea, SettingsWords.Get(pane.ToString()));
        // An explicit target from a change wins. Otherwise the control that had focus before the
        // rebuild gets it back.
        if (_focusNext is null && !string.IsNullOrEmpty(kept))
            _focusNext = kept;
        if (_focusNext is not null)
            FocusLater();
    }

    string SelectedTab() => SelectedTabOf(_pane);
    static string SelectedTabOf(SettingsPane pane) => $"Settings.Tab.{pane}";

    // Focus is set on the dispatcher after the pane is laid out, then scrolled into view.
    void FocusLater()
    {
        _ui.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            // A closed window or nothing to focus clears the target and stops.
            if (_window is not { } window || _focusNext is not { } id) { _focusNext = null; return; }
            _focusNext = null;
            if (Find(id) is { } element)
            {
                // A window that isn't active only takes the element as its logical focus.
                if (window.IsActive)
                    element.Focus();
                else
                    System.Windows.Input.FocusManager.SetFocusedElement(window, element);
                // Only framework elements have a height to measure, so only they are scrolled into
                // view.
                if (element is System.Windows.FrameworkElement frameworkElement)
                    ScrollTo(window.PaneArea, frameworkElement);
            }
            else if (window.IsActive && window.TabStrip.SelectedItem is System.Windows.Controls.TabItem tab
                && !window.PaneArea.IsKeyboardFocusWithin && !window.NoticeArea.IsKeyboardFocusWithin)
            {
                tab.Focus();
            }
        });
    }

    // Scroll the pane so the control sits inside the viewport, whatever the layout above it.
    static void ScrollTo(System.Windows.Controls.ScrollViewer pane, System.Windows.FrameworkElement control)
    {
        // Stops unless the pane's content is a Visual, since the walk below measures against it.
        if (pane.Content is not System.Windows.Media.Visual content) return;
        pane.UpdateLayout();
        var y = 0d;
        System.Windows.DependencyObject node = control;
        // Adds each ancestor's offset up to the content root. If the walk reaches null first, the
        // control lies outside the pane and nothing scrolls.
        while (node is not null && node != content)
        {
            if (node is System.Windows.Media.Visual visual)
                y += System.Windows.Media.VisualTreeHelper.GetOffset(visual).Y;
            node = System.Windows.Media.VisualTreeHelper.GetParent(node);
        }
        if (node is null) return;   // not inside the content
        var height = control.ActualHeight;
        // Scrolls only as far as needed. With y 500, height 30, offset 0 and a 400-high viewport,
        // 530 > 400, so the offset becomes 130.
        if (y < pane.VerticalOffset)
            pane.ScrollToVerticalOffset(y);
        else if (y + height > pane.VerticalOffset + pane.ViewportHeight)
            pane.ScrollToVerticalOffset(y + height - pane.ViewportHeight);
        pane.UpdateLayout();
    }

    void AnnounceLater(System.Windows.UIElement element, bool isNew)
    {
        if (element is null || !isNew) return;   // re-reading an unchanged area's status is noise
        // Posted at Loaded priority, so the element is in the laid-out tree before it is
        // announced.
        _ui.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            () => Parts.Announce(element));
    }

    System.Windows.IInputElement Find(string id)
    {
        if (_byId.TryGetValue(id, out var element))
            return element;
        // Tab ids are never put in the dictionary, so the selected tab is resolved here. Other
        // tabs' ids return null.
        if (id == SelectedTab() && _window?.TabStrip.SelectedItem is System.Windows.Controls.TabItem tab)
            return tab;
        return null;
    }

    T Id<T>(T element, string id) where T : System.Windows.DependencyObject, System.Windows.IInputElement
    {
        AutomationProperties.SetAutomationId(element, id);
        // A later control under the same id replaces the earlier one, so Find returns the last one
        // built.
        _byId[id] = element;
        return element;
    }

    void Forget(params string[] ids)
    {
        foreach (var id in ids) _byId.Remove(id);
    }

    LaunchAtLoginState ReadLaunch()
    {
        // A failed read counts as Off, so the switch and the state comparisons still have a value.
        try { return _launch.State; }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or System.Security.SecurityException) { return LaunchAtLoginState.Off; }
    }

    // Activation may mean the user changed it elsewhere, such as in Task Manager or System settings.
    void ReadLaunchAgain()
    {
        // Rebuilds only when the state really changed, so activation does not disturb focus or
        // scrolling.
        var fresh = ReadLaunch();
        if (fresh != _launchState)
        {
            _launchState = fresh;
            RenderPane(SettingsPane.General);
        }
    }

    void SetLaunch(bool on)
    {
        // A failed Set leaves a message matching the direction asked for, which StartAtSignIn
        // shows under the switch.
        try { _launch.Set(on); _startupFailure = null; }
        catch (Exception e) when (e is ArgumentException or System.IO.IOException or UnauthorizedAccessException or System.Security.SecurityException) { _startupFailure = SettingsWords.Get(on ? "StartupAddFailed" : "StartupRemoveFailed"); }
        // The state is read back after Set rather than taken from on, so the switch shows what the
        // system now reports, including a failed change.
        _launchState = ReadLaunch();
        _focusNext = "General.StartAtSignIn";
        RenderPane(SettingsPane.General);
    }
}
