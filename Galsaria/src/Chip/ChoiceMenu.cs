namespace Galsaria.Chip;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Galsaria.Core;
using Rect = Galsaria.Core.Rect;

/// <summary>
/// The choice menu: choices in selection order, keys 1-9 for the
/// first nine, a pointer grace zone between the row and the menu the keyboard switches to.
/// </summary>
internal sealed class ChoiceMenu
{
    /// <summary>
    /// The first nine choices get keys 1 to 9. A separator comes before the tenth.
    /// </summary>
    public const int Numbered = 9;
    private const double Radius = 8;
    private const double ItemHeight = 32;
    private const double MinWidth = 200;

    /// <summary>The stable automation id of a choice.</summary>
    public static string Id(Rewrite choice) => choice switch
    {
        Rewrite.TranslateInto(var target) => target.Code,
        // Styles go by their name in lower camel case.
        Rewrite.Restyle(var style) => JsonNaming(style.ToString()),
        Rewrite.Translate => "translate",
        _ => "correct",
    };

    /// <summary>
    /// Falls back to Segoe UI where the variable font is not installed.
    /// </summary>
    private static readonly FontFamily TextFont = new("Segoe UI Variable Text, Segoe UI");

    private readonly Window _window = Floating.Create("GalsariaMenu", clickThrough: false);
    private readonly IReadOnlyList<Rewrite> _choices;
    private readonly Look _look;
    private readonly Action<Rewrite?> _closed;
    private readonly List<ChoiceItem> _items = [];
    /// <summary>
    /// Null means no row is highlighted.
    /// </summary>
    private int? _highlighted;
    private bool _isClosed;
    /// <summary>
    /// Created only when the menu is shown, so pointer events before then highlight nothing.
    /// </summary>
    private HoverGate? _hover;

    public ChoiceMenu(TriggerSide side, IReadOnlyList<Rewrite> choices, Look look, Action<Rewrite?> closed)
    {
        _choices = choices;
        _look = look;
        _closed = closed;
        AutomationProperties.SetName(_window, Words.MenuTitle(side));   // the menu's name, for the app's own reader
        _window.Content = Build(side);
    }

    /// <summary>Places the menu by the selection and shows it.</summary>
    public void ShowAt(Rect selection)
    {
        var (screen, scale) = Anchor.Screen(selection);
        // Fit returns physical pixels. The grid margin is 8, 4, 8, 12, so the card is Radius × 2
        // narrower and shorter than the window. At scale 1.25 that gives pad 10, a 20-pixel trim
        // and a 5-pixel top offset.
        var (width, height) = Floating.Fit(_window, (FrameworkElement)_window.Content!, scale);
        double pad = Radius * scale;   // the border's rounded corner and shadow come out of the box

        var (x, y) = MenuPlacement.TopLeft(width - 2 * pad, height - 2 * pad, selection, screen);
        // The gate starts from where the pointer is at the moment the menu opens.
        _hover = new HoverGate(Pointer());
        Floating.ShowAt(_window, x - pad, y - pad / 2);
    }

    /// <summary>Whether a physical point is on the menu's content.</summary>
    public bool Contains(int x, int y)
    {
        var hit = NativeMethods.WindowFromPoint(new NativeMethods.NativePoint { X = x, Y = y });
        // WindowFromPoint can return a child window, so its root is compared with the menu's
        // handle. A null hit never counts.
        return hit != 0 && NativeMethods.GetAncestor(hit, 2 /*GA_ROOT*/) == new WindowInteropHelper(_window).Handle;
    }

    public void Apply(MenuAction action)
    {
        // Every key action reports the pointer position to the gate. Only the gate decides when
        // later pointer moves count again.
        _hover?.KeyActed(Pointer());
        switch (action)
        {
            case MenuAction.Down:
                // Down with nothing highlighted starts at the first row and stops at the last. Up
                // starts at the last row and stops at the first.
                Highlight(_highlighted is int down ? Math.Min(down + 1, _items.Count - 1) : 0);
                break;
            case MenuAction.Up:
                Highlight(_highlighted is int up ? Math.Max(up - 1, 0) : _items.Count - 1);
                break;
            case MenuAction.Pick:
                // Pick with nothing highlighted closes without a choice.
                Close(_highlighted is int i ? _choices[i] : null);
                break;
            case MenuAction.PickNumber { Number: var n }:
                // Numbers are one-based. A number past the numbered rows or past the list is
                // ignored, and the menu stays open.
                if (n <= Math.Min(_items.Count, Numbered)) Close(_choices[n - 1]);
                break;
            case MenuAction.Close:
                Close(null);
                break;
        }
    }

    /// <summary>Lets go of the menu's window entirely, without choosing: Escape, or the window going away.</summary>
    public void Dismiss() => Close(null);

    /// <summary>Where the pointer is now, or int.MinValue for both when it cannot be read.</summary>
    private static (int X, int Y) Pointer() =>
        NativeMethods.GetCursorPos(out var point) ? (point.X, point.Y) : (int.MinValue, int.MinValue);

    /// <summary>Lower camel case: the first letter in lower case.</summary>
    private static string JsonNaming(string name) => char.ToLowerInvariant(name[0]) + name[1..];

    private static string Title(Rewrite choice) => choice switch
    {
        Rewrite.TranslateInto(var target) => LanguageNames.Name(target, CultureInfo.CurrentUICulture),
        Rewrite.Restyle(var style) => Words.Get(style.ToString()),
        _ => Id(choice),
    };

    /// <summary>Closes exactly once, whichever way the menu was left.</summary>
    private void Close(Rewrite? picked)
    {
        // Both keys and the window going away end here, so the callback runs exactly once.
        if (_isClosed) return;
        _isClosed = true;
        _window.Close();
        _closed(picked);
    }

    private void Highlight(int? index)
    {
        _highlighted = index;
        // A null index matches no row, so this clears every highlight.
        for (int i = 0; i < _items.Count; i++) _items[i].IsHighlighted = i == index;
    }

    private FrameworkElement Build(TriggerSide side)
    {
        var stack = new ChoiceList { Margin = new Thickness(4) };   // the table the items belong to
        stack.Children.Add(new TextBlock
        {
            Text = Words.MenuTitle(side),
            FontFamily = TextFont,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = _look.SecondaryText,
            Margin = new Thickness(12, 6, 12, 4),
        });

        for (int i = 0; i < _choices.Count; i++)
        {
            if (i == Numbered)
                stack.Children.Add(new Border { Height = 1, Margin = new Thickness(-4, 4, -4, 4), Background = _look.Edge });
            // The for variable is shared across iterations. Each closure needs its own copy, or
            // every row would pick the index the loop ended on.
            int index = i;
            var item = new ChoiceItem(Title(_choices[i]), i < Numbered ? (i + 1).ToString(CultureInfo.InvariantCulture) : null,
                _look, () => Close(_choices[index]));
            AutomationProperties.SetAutomationId(item, Id(_choices[i]));   // stable, unlike the localised name
            item.MouseMove += (_, _) =>
            {
                // Following a key, and any pointer left of the grace zone, are ignored.
                if (_highlighted != index && (_hover?.Takes(Pointer()) ?? false)) Highlight(index);
            };
            item.MouseLeave += (_, _) =>
            {
                // Leaving a row clears the highlight only if that row holds it. A highlight the
                // keyboard moved elsewhere survives.
                if (_highlighted == index && (_hover?.Takes(Pointer()) ?? false)) Highlight(null);
            };
            _items.Add(item);
            stack.Children.Add(item);
        }

        var card = new Border
        {
            MinWidth = MinWidth,
            CornerRadius = new CornerRadius(Radius),
            Background = _look.Menu,
            BorderBrush = _look.IsHighContrast ? _look.Text : _look.Edge,
            BorderThickness = new Thickness(1),
            Child = stack,
        };

        // The shadow sits behind the card, and is left out in high contrast.
        var layered = new Grid { Margin = new Thickness(8, 4, 8, 12) };
        if (!_look.IsHighContrast)
            layered.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(Radius),
                Background = new SolidColorBrush(Color.FromArgb(0x3C, 0, 0, 0)),
                RenderTransform = new TranslateTransform(0, 3),
                Effect = new BlurEffect { Radius = 10 },
            });
        layered.Children.Add(card);
        return layered;
    }

    /// <summary>The menu as the system reads it: a menu of named choices.</summary>
    private sealed class ChoiceList : StackPanel
    {
        protected override AutomationPeer OnCreateAutomationPeer() => new ListPeer(this);

        private sealed class ListPeer(ChoiceList owner) : FrameworkElementAutomationPeer(owner)
        {
            protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Menu;
            protected override string GetClassNameCore() => "ChoiceList";
        }
    }

    /// <summary>One choice: a name, and its numbered key where it has one.</summary>
    private sealed class ChoiceItem : Border
    {
        private readonly Look _look;
        private readonly TextBlock _title;
        private readonly TextBlock? _key;
        private readonly Action _invoke;

        public ChoiceItem(string title, string? key, Look look, Action invoke)
        {
            _look = look;
            _invoke = invoke;
            Height = ItemHeight;
            CornerRadius = new CornerRadius(Radius / 2);
            Padding = new Thickness(12, 0, 12, 0);
            // The row's own painted colour, not just where the pointer sits, so the whole of it answers.
            Background = Brushes.Transparent;

            _title = new TextBlock { Text = title, FontFamily = TextFont, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
            var body = new DockPanel { LastChildFill = true };
            if (key is not null)
            {
                _key = new TextBlock
                {
                    Text = key,
                    FontFamily = TextFont,
                    FontSize = 12,
                    Margin = new Thickness(24, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                DockPanel.SetDock(_key, Dock.Right);
                body.Children.Add(_key);
            }
            body.Children.Add(_title);
            Child = body;

            // Screen readers get the name, and the number as its accelerator key.
            AutomationProperties.SetName(this, title);
            // A row without a number gets an empty accelerator key.
            AutomationProperties.SetAcceleratorKey(this, key ?? "");
            Paint(isHighlighted: false);

            MouseLeftButtonUp += (_, e) =>
            {
                // The release is marked handled once the row has acted on it.
                e.Handled = true;
                _invoke();
            };
        }

        public bool IsHighlighted { set => Paint(value); }

        protected override AutomationPeer OnCreateAutomationPeer() => new ItemPeer(this);

        private sealed class ItemPeer(ChoiceItem owner) : FrameworkElementAutomationPeer(owner), IInvokeProvider
        {
            /// <summary>
            /// A screen reader's invoke chooses the row exactly as a click does.
            /// </summary>
            public void Invoke() => owner._invoke();

            /// <summary>
            /// The peer serves the Invoke pattern itself and passes every other pattern to the base
            /// peer.
            /// </summary>
            public override object GetPattern(PatternInterface pattern) =>
                pattern == PatternInterface.Invoke ? this : base.GetPattern(pattern);

            protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.MenuItem;
            protected override string GetClassNameCore() => "ChoiceItem";
        }

        /// <summary>Colours follow the app's own look, with the hover colours when highlighted.</summary>
        private void Paint(bool isHighlighted)
        {
            // Unhovered items show nothing on the card, and the whole area answers either way.
            Background = isHighlighted ? _look.Hover : Brushes.Transparent;
            _title.Foreground = isHighlighted ? _look.HoverText : _look.Text;
            // In high contrast the key mark sits on the highlight as text; normally it is a grey accessory.
            if (_key is not null) _key.Foreground = isHighlighted && _look.IsHighContrast ? _look.HoverText : _look.SecondaryText;
        }
    }
}
