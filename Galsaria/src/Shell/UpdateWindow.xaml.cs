/*
 * Shows one UpdateDialogState at a time. Present records the state, picks the heading and second
 * line for that case, toggles the progress bar, rebuilds the release-notes list and the button
 * row, then passes the visible text to Parts.Announce. The install callback given to the
 * constructor runs only from the Ready page's install button, and every page gets a close button.
 * Fit runs after load and on each size change, using the notes area that Present last built.
 */
using Galsaria.Chip;
using Galsaria.Core;
using Galsaria.Settings;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Galsaria.Shell;

/// <summary>
/// The window behind every state the Velopack check can leave. Its content is the current
/// <see cref="State"/>; the install button exists only on its Ready page and starts the install of
/// the downloaded version.
/// </summary>
internal sealed partial class UpdateWindow : Window
{
    /// <summary>
    /// Height bounds for the notes area; Fit clamps its cap between them.
    /// </summary>
    private const double NotesTallest = 280;
    private const double NotesShortest = 64;

    private readonly Action _install;

    /// <summary>
    /// Starts as Checking, so State is never null before the first Present call.
    /// </summary>
    public UpdateDialogState State { get; private set; } = new UpdateDialogState.Checking();

    public UpdateWindow(Action install)
    {
        _install = install;
        InitializeComponent();
        Title = ShellWords.Get("UpdateWindowTitle");

        Heading.SetResourceReference(StyleProperty, "SubtitleTextBlockStyle");
        Parts.Primary(Heading);
        Line.SetResourceReference(StyleProperty, "BodyTextBlockStyle");
        Parts.Primary(Line);

        // In high contrast, system colour keys replace the theme brushes for the footer.
        Footer.SetResourceReference(BackgroundProperty,
            SystemParameters.HighContrast ? SystemColors.WindowBrushKey : "SolidBackgroundFillColorBaseBrush");
        Footer.SetResourceReference(BorderBrushProperty,
            SystemParameters.HighContrast ? SystemColors.WindowTextBrushKey : "CardStrokeColorDefaultBrush");

        AutomationProperties.SetName(Progress, ShellWords.Get("UpdateProgress"));
        AutomationProperties.SetName(NotesScroll, ShellWords.Get("UpdateNotes"));

        // Starts at the tallest cap; Fit lowers it once the window's real size is known.
        NotesScroll.MaxHeight = NotesTallest;
        Loaded += (_, _) => Fit();
        SizeChanged += (_, _) => Fit();
    }

    public void Present(UpdateDialogState state)
    {
        State = state;
        // Failed and any other case fall to the last arm. Checking has no second line, and its
        // empty string collapses Line below.
        var (heading, line) = state switch
        {
            UpdateDialogState.Checking => (ShellWords.Get("UpdateChecking"), ""),
            UpdateDialogState.UpToDate(var current) => (ShellWords.Get("UpdateUpToDate"), ShellWords.Format("UpdateUpToDateLine", current)),
            UpdateDialogState.Downloading(var version) => (ShellWords.Format("UpdateDownloading", version), ShellWords.Get("UpdateDownloadingLine")),
            UpdateDialogState.Ready(var version, _) => (ShellWords.Format("UpdateReady", version), ShellWords.Get("UpdateReadyLine")),
            _ => (ShellWords.Get("UpdateFailed"), ShellWords.Get("UpdateFailedLine")),
        };

        Heading.Text = heading;
        AutomationProperties.SetName(Heading, heading);
        Line.Text = line;
        Line.Visibility = line.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        AutomationProperties.SetName(Line, line);

        // The bar shows only while checking or downloading and only when Look.Animates is true;
        // otherwise it is collapsed rather than shown still.
        var running = state is UpdateDialogState.Checking or UpdateDialogState.Downloading;
        Progress.IsIndeterminate = running && Look.Animates;
        Progress.Visibility = running && Look.Animates ? Visibility.Visible : Visibility.Collapsed;

        // Only Ready carries notes; every other state passes an empty list, which collapses the
        // notes area.
        IReadOnlyList<NotesBlock> blocks = state is UpdateDialogState.Ready(_, var notes)
            ? ReleaseNotes.Read(notes) : Array.Empty<NotesBlock>();
        FillNotes(blocks);
        FillButtons(state is UpdateDialogState.Ready);

        Parts.Announce(Heading);
        // Line is announced only when visible, so Checking's empty line is skipped.
        if (Line.Visibility == Visibility.Visible)
        {
            Parts.Announce(Line);
        }
    }

    /// <summary>
    /// Keep the change summary within the work area: the notes list shrinks to what fits beside the
    /// rest of the window, between its shortest and tallest heights, and the window moves back onto
    /// the work area when it spills over an edge.
    /// </summary>
    private void Fit()
    {
        // Without a native handle there is no screen to measure, so Fit does nothing.
        var hwnd = new WindowInteropHelper(this).Handle;
        if (!IsLoaded || hwnd == 0)
        {
            return;
        }

        var (work, scale) = Anchor.ScreenOf(hwnd);
        // Dividing by scale puts the work area in the same units as Top and ActualHeight; a 2160
        // high work area at scale 1.5 gives height 1440.
        double top = work.Y / scale, height = work.Height / scale;
        if (NotesScroll.Visibility == Visibility.Visible)
        {
            // chrome is everything except the notes area. With height 800, ActualHeight 600 and
            // notes 280, chrome is 320 and 480 clamps to 280; height 400 gives 80; height 350
            // gives 30, raised to 64.
            double chrome = ActualHeight - NotesScroll.ActualHeight;
            double cap = Math.Clamp(
                Math.Floor(height - chrome), NotesShortest, NotesTallest);
            // The cap changes and layout reruns only when the value differs, so a repeat call with
            // the same cap does no layout pass.
            if (NotesScroll.MaxHeight != cap)
            {
                NotesScroll.MaxHeight = cap;
                UpdateLayout();
            }
        }

        // When the window crosses the top or bottom of the work area it is centred vertically; if
        // it is taller than the work area, Max pins it to the top edge.
        if (Top < top || Top + ActualHeight > top + height)
        {
            Top = top + Math.Max(0, (height - ActualHeight) / 2);
        }
    }

    private void FillNotes(IReadOnlyList<NotesBlock> blocks)
    {
        NotesList.Children.Clear();
        NotesScroll.Visibility = blocks.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // step counts blocks already added: the first block gets no top gap, and it numbers the
        // automation ids Update.Notes.0, Update.Notes.1 and onward.
        var step = 0;
        foreach (var block in blocks)
        {
            var text = new TextBlock
            {
                // Bullets carry their dot as a literal; each heading opens a wider gap than the
                // blocks between them.
                Text = block is NotesBlock.Bullet ? "•  " + block.Text : block.Text,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(block is NotesBlock.Bullet ? 8 : 0, step == 0 ? 0 : block is NotesBlock.Heading ? 12 : 4, 0, 0),
            };
            text.SetResourceReference(StyleProperty,
                block is NotesBlock.Heading ? "BodyStrongTextBlockStyle" : "BodyTextBlockStyle");
            Parts.Primary(text);

            AutomationProperties.SetAutomationId(text, $"Update.Notes.{step}");
            // The accessible name is the block text without the bullet prefix.
            AutomationProperties.SetName(text, block.Text);
            if (block is NotesBlock.Heading)
            {
                AutomationProperties.SetHeadingLevel(text, AutomationHeadingLevel.Level2);
            }

            NotesList.Children.Add(text);
            step++;
        }
    }

    private void FillButtons(bool isReady)
    {
        Buttons.Children.Clear();

        if (isReady)
        {
            // Install is the default button, so Enter starts the install while the other button
            // handles cancel.
            var install = Button("Update.Install", ShellWords.Get("UpdateInstall"));
            install.IsDefault = true;
            install.SetResourceReference(StyleProperty, "AccentButtonStyle");
            install.Click += (_, _) => _install();
            Buttons.Children.Add(install);
        }

        var close = Button(isReady ? "Update.Later" : "Update.Close", ShellWords.Get(isReady ? "UpdateLater" : "UpdateClose"));
        // Escape always closes; the close button is also the default when there is no install
        // button, and its 8-unit left gap only separates it from install.
        close.IsCancel = true;
        close.IsDefault = !isReady;
        close.Margin = new Thickness(isReady ? 8 : 0, 0, 0, 0);
        close.Click += (_, _) => Close();
        Buttons.Children.Add(close);
    }

    /// <summary>
    /// Each button gets its title as both content and accessible name, plus a fixed automation id.
    /// </summary>
    private static Button Button(string id, string title)
    {
        var button = new Button
        {
            Content = title,
            MinWidth = 120,
        };
        AutomationProperties.SetAutomationId(button, id);
        AutomationProperties.SetName(button, title);
        return button;
    }
}
