using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Galsaria.Settings;

/// <summary>
/// The parts the settings windows are built from. Every colour is a resource reference: a theme brush, or a SystemColors key
/// under high contrast. Every control is a standard one, styled by the theme.
/// </summary>
internal static class Parts
{
    // HighContrast, read as the controls are built.
    private static bool IsContrast => SystemParameters.HighContrast;

    // The high-contrast key, or the theme's brush key otherwise.
    private static object BrushKey(ResourceKey contrast, string theme) => IsContrast ? contrast : theme;

    /// <summary>A heading with 28 pixels above it, or 8 where it is the first on the pane.</summary>
    public static TextBlock Header(string text, bool isFirst = false)
    {
        // Example: the first heading sits 8 pixels below the top of its pane, and every later one
        // 28 below what comes before it. Each keeps 8 pixels beneath it.
        TextBlock header = new()
        {
            Text = text,
            Margin = new(0, isFirst ? 8 : 28, 0, 8),
            TextWrapping = TextWrapping.Wrap,
        };
        header.SetResourceReference(FrameworkElement.StyleProperty, "BodyStrongTextBlockStyle");
        // The brush is a local resource reference, so it outranks any foreground the style sets,
        // whichever of the two is applied first.
        Primary(header);

        return header;
    }

    /// <summary>One character of the icon font, in the given theme brush.</summary>
    public static Glyph Icon(char code, double size = 16, string? brush = null)
    {
        // A Glyph has no automation peer, so the character is never read aloud. The words next to
        // it carry the meaning.
        Glyph glyph = new()
        {
            Text = code.ToString(),
            FontSize = size,
            VerticalAlignment = VerticalAlignment.Center,
        };
        glyph.SetResourceReference(TextBlock.FontFamilyProperty, "Galsaria.Icons");
        // The key is chosen once, as the glyph is built. The brush follows changes to that
        // resource, but switching into or out of high contrast afterwards doesn't swap the key.
        glyph.SetResourceReference(TextBlock.ForegroundProperty, BrushKey(SystemColors.WindowTextBrushKey, brush ?? "TextFillColorPrimaryBrush"));

        return glyph;
    }

    /// <summary>The icon font's code points.</summary>
    public const char Warning = '\uE7BA', Pause = '\uE769', Cancel = '\uE711', ChevronUp = '\uE70E', ChevronDown = '\uE70D',
        OpenInNewWindow = '\uE8A7', Completed = '\uE930', Question = '\uF142', Contact = '\uE77B', App = '\uE737', Arrow = '\uE72A';

    /// <summary>Ordinary words in the body style.</summary>
    public static TextBlock Body(string text)
    {
        TextBlock body = new() { Text = text, TextWrapping = TextWrapping.Wrap };
        body.SetResourceReference(FrameworkElement.StyleProperty, "BodyTextBlockStyle");
        Primary(body);

        return body;
    }

    /// <summary>A label's words, under the setting's own name, in the caption style and the theme's secondary brush.</summary>
    public static TextBlock Secondary(string text)
    {
        TextBlock secondary = new() { Text = text, TextWrapping = TextWrapping.Wrap };
        secondary.SetResourceReference(FrameworkElement.StyleProperty, "CaptionTextBlockStyle");
        secondary.SetResourceReference(TextBlock.ForegroundProperty, BrushKey(SystemColors.WindowTextBrushKey, "TextFillColorSecondaryBrush"));

        return secondary;
    }

    /// <summary>The theme's primary text brush, or the window text colour under high contrast.</summary>
    public static void Primary(TextBlock text) =>
        text.SetResourceReference(TextBlock.ForegroundProperty, BrushKey(SystemColors.WindowTextBrushKey, "TextFillColorPrimaryBrush"));

    /// <summary>The card one setting sits on.</summary>
    public static Border Card(UIElement child)
    {
        Border card = new()
        {
            Child = child,
            BorderThickness = new(1),
            CornerRadius = new(4),
            Padding = new(16, 12, 16, 12),
            Margin = new(0, 0, 0, 4),
        };
        card.SetResourceReference(Border.BackgroundProperty, BrushKey(SystemColors.WindowBrushKey, "CardBackgroundFillColorDefaultBrush"));
        card.SetResourceReference(Border.BorderBrushProperty, BrushKey(SystemColors.WindowTextBrushKey, "CardStrokeColorDefaultBrush"));

        return card;
    }

    /// <summary>The setting's name over its description.</summary>
    public static StackPanel Label(string name, string? description = null, TextBlock? nameText = null)
    {
        StackPanel labels = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 16, 0) };
        // Where nameText is given, it is shown in place of name as it stands, without the body
        // style applied here.
        labels.Children.Add(nameText ?? Body(name));
        if (description is not null) labels.Children.Add(Secondary(description));

        return labels;
    }

    /// <summary>One line of a setting, with what the setting is on its left.</summary>
    public static Grid Row(UIElement left, UIElement? right, double minHeight = 40)
    {
        Grid row = new() { MinHeight = minHeight };
        // The left part takes all the width the right part leaves. The right column is only as
        // wide as its control.
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.Children.Add(left);
        if (right is not null)
        {
            // VerticalAlignment belongs to FrameworkElement, so a bare UIElement keeps its own
            // alignment.
            if (right is FrameworkElement control) control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(right, 1);
            row.Children.Add(right);
        }

        return row;
    }

    /// <summary>A caution glyph beside the given words.</summary>
    public static Grid WarningLine(TextBlock words, Thickness margin)
    {
        Grid line = new() { Margin = margin };
        line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        Glyph glyph = Icon(Warning, 14, "SystemFillColorCautionBrush");
        // Top alignment with 2 pixels down lines the glyph up with the first line of wrapped words
        // instead of their middle.
        glyph.VerticalAlignment = VerticalAlignment.Top;
        glyph.Margin = new(0, 2, 0, 0);
        line.Children.Add(glyph);
        words.Margin = new(8, 0, 0, 0);
        words.TextWrapping = TextWrapping.Wrap;
        Grid.SetColumn(words, 1);
        line.Children.Add(words);

        return line;
    }

    /// <summary>
    /// An on/off setting, named after the setting itself, whose content reads On or Off.
    /// </summary>
    public static ToggleButton Switch(string name, string? help, bool isOn, Action<bool> changed)
    {
        ToggleButton toggle = new()
        {
            IsChecked = isOn,
            Content = SettingsWords.Get(isOn ? "On" : "Off"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        toggle.SetResourceReference(FrameworkElement.StyleProperty, "Galsaria.Switch");
        // The automation name is the setting's name, not the On or Off content, which would
        // otherwise be read as the name.
        AutomationProperties.SetName(toggle, name);
        if (help is not null) AutomationProperties.SetHelpText(toggle, help);

        // Unlike Checked and Unchecked, Click isn't raised when code sets IsChecked, so changed
        // runs only when a person toggles the switch. The content is updated before changed runs.
        toggle.Click += (_, _) =>
        {
            // A null IsChecked counts as off.
            bool on = toggle.IsChecked == true;
            toggle.Content = SettingsWords.Get(on ? "On" : "Off");
            changed(on);
        };

        return toggle;
    }

    /// <summary>A button that is only ever a glyph, with its name in its tooltip and for screen readers.</summary>
    public static Button GlyphButton(char glyph, string name, Action click)
    {
        Button button = new()
        {
            Content = glyph.ToString(),
            ToolTip = name,
        };
        button.SetResourceReference(FrameworkElement.StyleProperty, "Galsaria.GlyphButton");
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => click();

        return button;
    }

    /// <summary>Announces a live region change on the given element.</summary>
    public static void Announce(UIElement element)
    {
        // The element's existing peer is reused where there is one. A Glyph yields no peer at all,
        // so nothing is raised for it.
        AutomationPeer? peer = UIElementAutomationPeer.FromElement(element) ?? UIElementAutomationPeer.CreatePeerForElement(element);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    /// <summary>
    /// A message with its glyph, a title, an optional sentence and an optional button to act on it.
    /// </summary>
    public static Border Notice(char glyph, bool isCritical, TextBlock title, string? sentence, Button? button)
    {
        StackPanel words = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new(12, 0, 12, 0) };
        // A lone title reads as plain body text. It is strong only where a sentence follows it.
        title.SetResourceReference(FrameworkElement.StyleProperty, sentence is null ? "BodyTextBlockStyle" : "BodyStrongTextBlockStyle");
        title.TextWrapping = TextWrapping.Wrap;
        Primary(title);
        words.Children.Add(title);
        if (sentence is not null) words.Children.Add(Body(sentence));

        Grid row = new();
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Glyph icon = Icon(glyph, 16,
            isCritical ? "SystemFillColorCriticalBrush" : "SystemFillColorAttentionBrush");
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new(0, 2, 0, 0);
        row.Children.Add(icon);
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        if (button is not null)
        {
            button.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(button, 2);
            row.Children.Add(button);
        }

        Border notice = new()
        {
            Child = row,
            BorderThickness = new(1),
            CornerRadius = new(4),
            Padding = new(16, 12, 16, 12),
            Margin = new(0, 0, 0, 8),
        };
        // Under high contrast, critical and attention notices share the same background, border
        // and glyph brush. Only the glyph character tells them apart.
        notice.SetResourceReference(Border.BackgroundProperty, BrushKey(SystemColors.WindowBrushKey,
            isCritical ? "SystemFillColorCriticalBackgroundBrush" : "SystemFillColorAttentionBackgroundBrush"));
        notice.SetResourceReference(Border.BorderBrushProperty, BrushKey(SystemColors.WindowTextBrushKey, "CardStrokeColorDefaultBrush"));

        return notice;
    }
}

/// <summary>A glyph that screen readers skip.</summary>
internal sealed class Glyph : TextBlock
{
    /// <summary>
    /// Returning null keeps the glyph out of the automation tree entirely.
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer() => null;
}

/// <summary>A panel that screen readers see as a group.</summary>
internal sealed class NamedGroup : StackPanel
{
    protected override AutomationPeer OnCreateAutomationPeer() => new GroupPeer(this);

    /// <summary>
    /// Reported with the Group control type under the class name NamedGroup, rather than as a plain
    /// panel.
    /// </summary>
    private sealed class GroupPeer(NamedGroup owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override string GetClassNameCore() => "NamedGroup";

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
    }
}

/// <summary>
/// A combo box in the theme's combo box style that reports the text of its selected item as its value.
/// </summary>
internal sealed class ValueComboBox : ComboBox
{
    /// <summary>
    /// Implicit styles are looked up by the element's own type, so the ComboBox style is pulled in
    /// by its key. Otherwise a style keyed on ComboBox would not reach this subclass.
    /// </summary>
    public ValueComboBox() => SetResourceReference(StyleProperty, typeof(ComboBox));

    protected override AutomationPeer OnCreateAutomationPeer() => new ValuePeer(this);

    private sealed class ValuePeer(ValueComboBox owner) : ComboBoxAutomationPeer(owner), IValueProvider
    {
        /// <summary>
        /// Only a ComboBoxItem with string content has a value. Any other selection, or no
        /// selection, reads as empty.
        /// </summary>
        string IValueProvider.Value => (owner.SelectedItem as ComboBoxItem)?.Content as string ?? "";

        bool IValueProvider.IsReadOnly => true;

        /// <summary>
        /// IsReadOnly is true, so a client that checks it never gets here. One that doesn't check
        /// gets an exception.
        /// </summary>
        void IValueProvider.SetValue(string value) => throw new InvalidOperationException("The list is read only.");

        /// <summary>
        /// The Value pattern is answered here, alongside whatever patterns the combo box peer
        /// already offers.
        /// </summary>
        public override object? GetPattern(PatternInterface pattern) =>
            pattern == PatternInterface.Value ? (IValueProvider)this : base.GetPattern(pattern);
    }
}
