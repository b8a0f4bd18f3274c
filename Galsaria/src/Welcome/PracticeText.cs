/*
 * Shows a practice sentence in a rounded, themed border, painting it with the system highlight
 * colours and mirroring the layout for right-to-left languages. Callers pass each new sentence to
 * Show, which stores it in Text, rebuilds the single inline run and reports the change through a
 * custom automation peer that exposes Text as a read-only value.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Documents;
using System.Globalization;

namespace Galsaria.Welcome;

/// <summary>Translated training sentence shown as highlighted text.</summary>
internal sealed class PracticeText : Border
{
    public const double BoxHeight = 124;
    private readonly TextBlock _text;

    public PracticeText(bool isHighContrast)
    {
        MinHeight = BoxHeight;
        CornerRadius = new CornerRadius(8);
        // High contrast mode gets a 2-pixel border instead of 1.
        BorderThickness = new Thickness(isHighContrast ? 2 : 1);
        Padding = new Thickness(10);
        SetResourceReference(BackgroundProperty,
            isHighContrast ? SystemColors.WindowBrushKey : "ControlFillColorDefaultBrush");
        SetResourceReference(BorderBrushProperty,
            isHighContrast ? SystemColors.WindowTextBrushKey : "CardStrokeColorDefaultBrush");
        _text = new TextBlock { TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center };
        _text.SetResourceReference(StyleProperty, "BodyTextBlockStyle");
        Child = _text;
        AutomationProperties.SetAutomationId(this, "PracticeText");
        AutomationProperties.SetName(this, WelcomeWords.Get("Practice"));
    }
    public string Text { get; private set; } = "";

    public void Show(string text, Galsaria.Core.Language language)
    {
        // Skips a repeat of the current sentence, but an empty first call still builds the run
        // because Inlines is empty then.
        if (text == Text && _text.Inlines.Count > 0) return;
        string previous = Text;
        bool first = _text.Inlines.Count == 0;
        Text = text;
        _text.Inlines.Clear();
        _text.Inlines.Add(new Run(text) { Background = SystemColors.HighlightBrush, Foreground = SystemColors.HighlightTextBrush });
        FlowDirection = IsRightToLeft(language) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // The value-changed event fires only when an earlier sentence is replaced, never on the
        // first display, and only if a peer already exists, since FromElement does not create one.
        if (!first && UIElementAutomationPeer.FromElement(this) is { } peer)
            peer.RaisePropertyChangedEvent(ValuePatternIdentifiers.ValueProperty, previous, text);
    }
    protected override AutomationPeer OnCreateAutomationPeer() => new TextPeer(this);

    private static bool IsRightToLeft(Galsaria.Core.Language language)
    {
        // Culture codes that cannot be resolved fall back to left-to-right.
        try { return CultureInfo.GetCultureInfo(language.Code).TextInfo.IsRightToLeft; }
        catch (CultureNotFoundException) { return false; }
    }

    /// <summary>
    /// Answers the Value pattern with itself, so Text is read as the value; SetValue always throws.
    /// </summary>
    private sealed class TextPeer(PracticeText owner) : FrameworkElementAutomationPeer(owner), IValueProvider
    {
        string IValueProvider.Value => owner.Text;
        bool IValueProvider.IsReadOnly => true;
        void IValueProvider.SetValue(string value) => throw new InvalidOperationException("The practice text is read only.");
        public override object GetPattern(PatternInterface pattern) => pattern == PatternInterface.Value ? this : base.GetPattern(pattern);
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;
        protected override string GetClassNameCore() => "PracticeText";
        /// <summary>
        /// Reports no children, so the inner TextBlock is not exposed as a separate element.
        /// </summary>
        protected override List<AutomationPeer>? GetChildrenCore() => null;
    }
}
