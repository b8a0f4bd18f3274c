/*
 * Builds and runs a custom tray menu window: the constructor turns groups of TrayEntry into rows
 * with separators, ShowAtPointer places and activates the window, and Close or a loss of focus
 * ends it. Mouse handlers and the key handler share one highlighted row index into the item list,
 * and choosing a row, by click, Enter, Space or UI Automation Invoke, goes through Pick. The menu
 * is single-use: once closed it stays closed, and IsOpenOrJustClosed lets the tray icon's click
 * handler tell a fresh click from the one that just dismissed the menu.
 */
namespace Galsaria.Shell;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Galsaria.Chip;
using Key = System.Windows.Input.Key;

// The tray menu, drawn in the chip's own look rather than as a Win32 popup menu. It opens
// above the pointer, clamped to the work area of the screen the pointer is on.
//
// It is a menu, not a dialog, so it behaves like one: UI Automation sees the entry list
// as a menu and the rows as menu items that can be invoked, and the arrow keys, Enter,
// Space and Escape drive it from the keyboard.
internal sealed partial class TrayMenu
{
    private static readonly FontFamily TextFont = new("Segoe UI Variable Text, Segoe UI");
    private const double Radius = 8;
    private const double ItemHeight = 32;
    private const double MinWidth = 220;
    // How recently the menu must have closed for a click to count as its own dismissal
    // (the click that deactivates the menu then lands on the tray icon); see IsOpenOrJustClosed.
    private const long JustClosedMs = 400;

    private readonly Window _window;
    private readonly List<Item> _items = [];
    private readonly Look _look = Look.Current(Galsaria.Core.Lining.Standard);
    /// <summary>
    /// Index into _items of the highlighted row, or null for none; only rows with an Invoke action
    /// are ever highlighted.
    /// </summary>
    private int? _highlighted;
    private bool _isClosed;
    /// <summary>
    /// Half of MinValue rather than MinValue so that TickCount64 minus it cannot overflow into a
    /// negative number, which would read as "just closed" before any deactivation.
    /// </summary>
    private long _deactivatedAtMs = long.MinValue / 2;

    // A borderless topmost window.
    public TrayMenu(string name, IReadOnlyList<IReadOnlyList<TrayEntry>> groups)
    {
        const int GwlExStyle = -20;
        const int WsExToolWindow = 0x80;

        _window = new()
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            Topmost = true,
            ResizeMode = ResizeMode.NoResize,
        };
        AutomationProperties.SetAutomationId(_window, "GalsariaTray");
        AutomationProperties.SetName(_window, name);
        _window.Content = Build(groups);
        // The _isClosed guard skips deactivations caused by Close itself, since Close sets the
        // flag before closing the window, so only a loss of focus records the time.
        _window.Deactivated += (_, _) =>
        {
            if (!_isClosed)
            {
                _deactivatedAtMs = Environment.TickCount64;
                Close();
            }
        };
        // Catches closes that bypass Close, so IsOpen reports them too.
        _window.Closing += (_, _) => _isClosed = true;
        _window.PreviewKeyDown += OnKey;
        // Keep the menu out of Alt+Tab.
        var handle = new WindowInteropHelper(_window).EnsureHandle();
        // EnsureHandle creates the native window before it is shown, so the style applies from the
        // start and ShowAtPointer can read Handle before calling Show.
        NativeMethods.SetWindowLongPtr(handle, GwlExStyle,
            NativeMethods.GetWindowLongPtr(handle, GwlExStyle)
            | WsExToolWindow);
    }

    public bool IsOpen => !_isClosed;

    // Clicking the tray icon while the menu is open deactivates and closes it before the
    // icon's own click arrives, so a plain IsOpen test would reopen it at once.
    public bool IsOpenOrJustClosed => !_isClosed || Environment.TickCount64 - _deactivatedAtMs < JustClosedMs;

    public void ShowAtPointer()
    {
        const int HwndTopmost = -1;
        // SWP_NOSIZE and SWP_NOACTIVATE: only the position changes here; activation is left to
        // Activate below.
        const uint NoSizeNoActivate = 0x0001 | 0x0010;

        NativeMethods.GetCursorPos(out var point);
        var (work, scale) = Anchor.Screen(new(point.X, point.Y, 0, 0));
        var (width, height) = Floating.Fit(_window, (FrameworkElement)_window.Content, scale);
        // The Math.Max keeps the upper bound at or above the lower one when the menu is wider than
        // the work area, where Math.Clamp would otherwise throw; the menu then sits at the left
        // edge.
        var x = Math.Clamp((double)point.X, work.X, Math.Max(work.X, work.X + work.Width - width));
        // The bottom edge starts at the pointer and is pushed down when that would cross the top.
        // For example, pointer Y 1040 and height 200 give 840, while pointer Y 100 gives -100,
        // clamped to work.Y.
        var y = Math.Clamp(point.Y - height, work.Y, Math.Max(work.Y, work.Y + work.Height - height));
        NativeMethods.SetWindowPos(new WindowInteropHelper(_window).Handle, HwndTopmost,
            (int)Math.Round(x), (int)Math.Round(y), 0, 0, NoSizeNoActivate);
        _window.Show();
        // Activation is needed so that a click elsewhere raises Deactivated and closes the menu.
        _window.Activate();
    }

    public void Close()
    {
        if (_isClosed)
        {
            return;
        }
        _isClosed = true;
        _window.Close();
    }

    private void Pick(Item item)
    {
        // Rows without an action do nothing and leave the menu open.
        if (item.Entry.Invoke is not { } invoke)
        {
            return;
        }
        // Closing first means the menu is already gone when the action runs.
        Close();
        invoke();
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Recomputed on each key, so position counts only rows with an action; -1 means nothing is
        // highlighted.
        var enabled = _items.Where(item => item.Entry.Invoke is not null).ToList();
        var position = _highlighted is { } current ? enabled.IndexOf(_items[current]) : -1;
        switch (e.Key)
        {
            case Key.Escape:
                Close();
                break;
            case Key.Down:
                if (enabled.Count <= 0)
                {
                    return;
                }
                // Wraps from the last enabled row to the first. With 3 enabled rows and position
                // 2, (2 + 1) % 3 gives 0; with nothing highlighted it starts at 0.
                Highlight(_items.IndexOf(enabled[position < 0 ? 0 : (position + 1) % enabled.Count]));
                break;
            case Key.Up:
                if (enabled.Count <= 0)
                {
                    return;
                }
                // From the first row or from no highlight it goes to the last enabled row.
                Highlight(_items.IndexOf(enabled[position <= 0 ? enabled.Count - 1 : position - 1]));
                break;
            case Key.Enter:
            case Key.Space:
                if (_highlighted is not { } chosen)
                {
                    return;
                }
                Pick(_items[chosen]);
                break;
            default:
                return;
        }
        // Only keys the menu acted on are marked handled; other keys return early and pass
        // through.
        e.Handled = true;
    }

    private void Highlight(int? index)
    {
        _highlighted = index;
        for (var i = 0; i < _items.Count; i++)
        {
            _items[i].IsHighlighted = i == index;
        }
    }

    private FrameworkElement Build(IReadOnlyList<IReadOnlyList<TrayEntry>> groups)
    {
        var list = new EntryList { Margin = new Thickness(4) };
        foreach (var group in groups.Where(group => group.Count > 0))
        {
            // A separator goes only between non-empty groups, never before the first; the -4
            // margins cancel the list's own margin so the line spans the full width.
            if (list.Children.Count > 0)
            {
                list.Children.Add(new Border
                {
                    Height = 1,
                    Margin = new Thickness(-4, 4, -4, 4),
                    Background = _look.Edge,
                });
            }
            foreach (var entry in group)
            {
                // Declared before it is assigned so that the pick lambda can capture the row it
                // belongs to.
                Item item = null;
                item = new Item(entry, _look, () => Pick(item));
                // Read before the Add below, so it equals this row's position in _items.
                var index = _items.Count;
                item.MouseLeftButtonUp += (_, e) =>
                {
                    e.Handled = true;
                    Pick(item);
                };
                // Hovering a row without an action clears the highlight instead of moving it
                // there.
                item.MouseEnter += (_, _) => Highlight(entry.Invoke is not null ? index : null);
                item.MouseLeave += (_, _) =>
                {
                    // Leaves alone a highlight that the keyboard or another row has already moved
                    // elsewhere.
                    if (_highlighted == index)
                    {
                        Highlight(null);
                    }
                };
                _items.Add(item);
                list.Children.Add(item);
            }
        }

        var panel = new Border
        {
            MinWidth = MinWidth,
            CornerRadius = new CornerRadius(Radius),
            Background = _look.Menu,
            BorderBrush = _look.IsHighContrast ? _look.Text : _look.Edge,
            BorderThickness = new Thickness(1),
            Child = list,
        };
        var root = new Grid { Margin = new Thickness(8, 4, 8, 12) };
        // A blurred dark copy of the panel's shape, shifted down 3, sits under the panel in the
        // same grid cell as a shadow; high contrast drops it.
        if (!_look.IsHighContrast)
        {
            root.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(Radius),
                Background = new SolidColorBrush(Color.FromArgb(60, 0, 0, 0)),
                RenderTransform = new TranslateTransform(0, 3),
                Effect = new BlurEffect { Radius = 10 },
            });
        }
        root.Children.Add(panel);
        return root;
    }

    /// <summary>
    /// Reports the row container to UI Automation as a Menu.
    /// </summary>
    private sealed class EntryList : StackPanel
    {
        protected override AutomationPeer OnCreateAutomationPeer()
            => new ListPeer(this);

        private sealed class ListPeer : FrameworkElementAutomationPeer
        {
            public ListPeer(EntryList owner)
                : base(owner)
            {
            }

            protected override AutomationControlType GetAutomationControlTypeCore()
                => AutomationControlType.Menu;

            protected override string GetClassNameCore()
                => "EntryList";
        }
    }

    private sealed partial class Item : Border
    {
        private readonly Look _look;
        private readonly TextBlock _title;
        private readonly Action _pick;

        public Item(TrayEntry entry, Look look, Action pick)
        {
            Entry = entry;
            _pick = pick;
            _look = look;
            Height = ItemHeight;
            CornerRadius = new CornerRadius(4);
            Padding = new Thickness(12, 0, 12, 0);
            Background = Brushes.Transparent;
            // Rows without an action are disabled and drawn in secondary text by Paint.
            IsEnabled = entry.Invoke is not null;
            _title = new TextBlock
            {
                Text = entry.Title,
                FontFamily = TextFont,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 360,
            };
            Child = _title;
            AutomationProperties.SetAutomationId(this, entry.Id);
            AutomationProperties.SetName(this, entry.Title);
            Paint(false);
        }

        public TrayEntry Entry { get; }

        public bool IsHighlighted
        {
            set => Paint(value);
        }

        protected override AutomationPeer OnCreateAutomationPeer()
            => new ItemPeer(this);

        /// <summary>
        /// Sets both the background and the text colour from the shared Look, so highlight and
        /// disabled styling stay in one place.
        /// </summary>
        private void Paint(bool isHighlighted)
        {
            Background = isHighlighted ? _look.Hover : Brushes.Transparent;
            _title.Foreground = isHighlighted
                ? _look.HoverText
                : Entry.Invoke is null ? _look.SecondaryText : _look.Text;
        }

        private sealed partial class ItemPeer : FrameworkElementAutomationPeer, IInvokeProvider
        {
            private Item _owner;

            public void Invoke()
                => _owner._pick();

            /// <summary>
            /// Exposes the Invoke pattern so UI Automation can choose the row as if clicked.
            /// </summary>
            public override object GetPattern(PatternInterface pattern)
                => pattern == PatternInterface.Invoke ? this : base.GetPattern(pattern);

            protected override AutomationControlType GetAutomationControlTypeCore()
                => AutomationControlType.MenuItem;

            protected override string GetClassNameCore()
                => "TrayItem";
        }
    }
}
