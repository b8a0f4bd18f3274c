// The settings window: a tab strip, inline notices and a scrolling pane.
namespace Galsaria.Settings;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Galsaria.Core;

using Key = System.Windows.Input.Key;

/// <summary>The settings window.</summary>
internal sealed partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        this.InitializeComponent();
        // PreviewKeyDown tunnels, so the window sees Ctrl+Tab and Ctrl+PageUp/PageDown before the
        // focused control can consume them.
        this.PreviewKeyDown += this.OnKey;
    }

    /// <summary>The tab strip.</summary>
    public TabControl TabStrip => this.Tabs;

    /// <summary>Where the inline notices are drawn.</summary>
    public StackPanel NoticeArea => this.Notices;

    /// <summary>The pane of the selected tab, which scrolls.</summary>
    public ScrollViewer PaneArea => this.Pane;

    private void OnKey(object sender, KeyEventArgs e)
    {
        // While focus is inside the tab strip, Tab with any modifiers is left to the TabControl's
        // own handling, so a tab is not switched twice.
        bool inTheTabStrip =
            this.Tabs.IsKeyboardFocusWithin && e.Key is Key.Tab;
        if (inTheTabStrip || Keyboard.Modifiers is not (ModifierKeys.Control or (ModifierKeys.Control | ModifierKeys.Shift)))
        {
            return;
        }

        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // Ctrl+Shift+PageUp/PageDown map to null and are ignored. Only Tab steps backwards with
        // Shift.
        int? step = e.Key switch
        {
            Key.Tab => shift ? -1 : 1,
            Key.PageDown when !shift => 1,
            Key.PageUp when !shift => -1,
            _ => null,
        };
        if (step is not { } direction || this.Tabs.Items.Count == 0)
        {
            return;
        }

        // Adding Count before the modulo keeps a backward step non-negative. With 3 tabs at index
        // 0 and a step of -1, (0 - 1 + 3) % 3 = 2, the last tab. With no selection (-1), a forward
        // step lands on 0.
        this.Tabs.SelectedIndex = (this.Tabs.SelectedIndex + direction + this.Tabs.Items.Count)
            % this.Tabs.Items.Count;
        (this.Tabs.SelectedItem as TabItem)?.Focus();
        // Marking the event handled stops the chord from also reaching the focused control.
        e.Handled = true;
    }
}
