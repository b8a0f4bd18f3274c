using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Galsaria.Core;
using Rect = System.Windows.Rect;

namespace Galsaria.Chip;

/// <summary>
/// The chip's two forms: states without a label show a compact signal;
/// labelled states show the wider pill with an icon and the label.
/// </summary>
internal static class ChipDrawing
{
    /// <summary>
    /// WPF tries the families in order, so the second serves where the first is not installed.
    /// </summary>
    private static readonly FontFamily TextFont = new("Segoe UI Variable Text, Segoe UI");
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public const double Margin = 8;

    // heights of the compact signal and of the labelled pill
    public const double ChipHeight = 22;
    public const double PillHeight = 32;
    private const double ChipInset = 9;
    private const double SignalWidth = 30;
    private const double SignalHeight = 10;
    private const double StopWidth = 22;
    /// <summary>The chip's visible elements: the outlined shape with its soft
    /// shadow, and the content. Margin reserves a gutter around the body so
    /// the shadow has room to fall.</summary>
    public static FrameworkElement Build(ChipState? state, Look look, bool isLined,
        double? width, Motion motion, Action? stop = null)
    {
        // labels only on states that carry them by design
        var words = state == null ? null : Words.Label(state);
        var height = words is null ? ChipHeight : PillHeight;
        // lined chips draw on the accent fill, so their content uses the
        // accent text color
        var ink = isLined ? look.AccentText : look.Text;

        // A null state draws an empty chip at the compact height.
        var content = state == null ? new Border() :
            words is null ? Signal(state, ink, motion, stop) : Pill(state, words, ink);

        var outline = new Border
        {
            Height = height,
            Width = width ?? double.NaN,
            MinWidth = words is null ? 48 : 0,
            CornerRadius = new CornerRadius(height / 2),
            Background = look.Surface,
            BorderBrush = look.Edge,
            BorderThickness = new Thickness(1),
            // the accent lining rides inside the outline
            Child = Lined(content, look, isLined, height),
        };

        var chip = new Grid { Margin = new Thickness(Margin) };
        // The shadow goes in first so it draws beneath the outline.
        if (!look.IsHighContrast) chip.Children.Add(Shadow(outline, height));
        chip.Children.Add(outline);
        return chip;
    }

    // the lining fills the outline in accent at 85%, opaque in high contrast
    private static UIElement Lined(UIElement content, Look look, bool isLined, double height)
    {
        var grid = new Grid();
        if (isLined)
        {
            var fill = look.Accent;
            // look.Accent is copied into a local Color here, so setting its alpha leaves the
            // look's own accent untouched. 217 of 255 is the 85% (217 / 255 ≈ 0.851).
            fill.A = look.IsHighContrast ? (byte)255 : (byte)217; // 85%
            grid.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(height / 2 - 1),
                Background = new SolidColorBrush(fill),
            });
        }
        // a one-point highlight ring inside the outline, left out in high
        // contrast
        if (!look.IsHighContrast)
            grid.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(height / 2 - 1),
                BorderBrush = look.Highlight,
                BorderThickness = new Thickness(1),
            });
        grid.Children.Add(content);
        return grid;
    }

    // a blurred copy of the body's shape, dropped 1.5 points; the body's own
    // outline is punched out of the clip so the shadow shows only around it
    private static UIElement Shadow(Border body, double height)
    {
        // The shadow has to match the body before layout runs, so the body is measured without
        // limits to get its natural width. When a fixed width is given, that width is what comes
        // back.
        body.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var width = body.DesiredSize.Width;
        // The clip reaches 8 points past the body on every side, the same as Margin. The 6-point
        // blur plus the 1.5-point drop (7.5 in all) fits in that gutter.
        var ring = new RectangleGeometry(new Rect(-8, -8, width + 16, height + 16));
        // The punched hole uses the body's own corner radius, so the exclusion follows the rounded
        // outline and no shadow shows through the body itself.
        var punch = new RectangleGeometry(new Rect(0, 0, width, height),
            height / 2, height / 2);
        var layer = new Grid { Clip = new CombinedGeometry(
            GeometryCombineMode.Exclude, ring, punch) };
        layer.Children.Add(new Border
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(height / 2),
            Background = new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)),
            RenderTransform = new TranslateTransform(0, 1.5),
            Effect = new BlurEffect { Radius = 6 },
        });
        return layer;
    }

    // the pill: a fourteen-point icon in an eighteen-point slot, six points
    // before the label
    private static UIElement Pill(ChipState state, string label, Brush ink)
    {
        // Any labelled state other than Copied and NothingSelected gets the error glyph.
        var icon = state is ChipState.Copied
            ? Icon("\uE8C8", ink, 14)                          // Copy
            : state is ChipState.NothingSelected ? TextCursor(ink)
            : Icon("\uE783", ink, 14);                          // Error
        return new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(11, 0, 11, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Children =
            {
                new Border { Width = 18, Height = 18, Margin = new Thickness(0, 0, 6, 0), Child = icon },
                new TextBlock
                {
                    Text = label, FontFamily = TextFont, FontSize = 13,
                    FontWeight = FontWeights.Medium, Foreground = ink,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                },
            },
        };
    }

    // the compact signal: the wave while correcting, the shuttle while
    // translating, the ready forms, otherwise a checkmark; the stop cross
    // follows when a stop action is given
    private static UIElement Signal(ChipState state, Brush ink, Motion motion, Action? stop)
    {
        var moving = motion == Motion.Moves;
        var symbol = state is ChipState.Correcting ? Wave(ink, moving)
            : state is ChipState.Translating ? Shuttle(ink, moving)
            : state is ChipState.ReadyLeft ? Ready(Icon("\uE8C1", ink, 12), ink)
            : state is ChipState.ReadyRight ? Ready(Abc(ink), ink)
            : Icon("\uE73E", ink, 12);                                           // CheckMark
        // when motion only breathes, the working symbols pulse their opacity
        switch (motion)
        {
            case Motion.Breathes when state is ChipState.Correcting or ChipState.Translating:
                // Opacity goes from 1 to 0.4 over 0.8 seconds and back, 1.6 seconds a cycle. Other
                // states and other motions get no pulse.
                symbol.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1.0, 0.4, TimeSpan.FromSeconds(0.8)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
                break;
        }
        // The 30-point width matches the signal track. The right margin drops to 4 when the stop
        // cross follows, making the row 8 + 30 + 4 + 22 = 64 points inside the border.
        var symbols = new Border { Width = 30, Height = 20, Margin = new Thickness(8, 0, stop is null ? 8 : 4, 0), Child = symbol };
        if (stop is null) return symbols;
        // the stop cross sits beside the symbol
        return new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Children = { symbols, StopCross(stop, ink) },
        };
    }

    // the stop cross is its own 22 by 20 button, never focused, so its click
    // runs the stop action without taking focus
    private static Button StopCross(Action stop, Brush ink)
    {
        var glyph = new FrameworkElementFactory(typeof(Border));
        // A transparent background, unlike none, makes the whole 22 by 20 area hit-testable, not
        // just the glyph.
        glyph.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        glyph.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetValue(TextBlock.TextProperty, "\uE711"); // Cancel
        text.SetValue(TextBlock.FontFamilyProperty, IconFont);
        text.SetValue(TextBlock.FontSizeProperty, 9.0);
        text.SetValue(TextBlock.ForegroundProperty, ink);
        text.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        glyph.AppendChild(text);
        var button = new Button
        {
            Width = 22,
            Height = 20,
            Focusable = false,
            Cursor = Cursors.Arrow,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = glyph },
        };
        AutomationProperties.SetName(button, Words.Get("Stop"));
        // The name comes from Words. The fixed automation id gives UI automation a stable handle
        // on the button.
        AutomationProperties.SetAutomationId(button, "GalsariaChipStop");
        button.Click += (_, _) => stop();
        return button;
    }

    // the ready form: the symbol with a small chevron beside it, centered
    private static UIElement Ready(UIElement symbol, Brush ink)
    {
        return new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center, Children = { symbol,
            Icon("\uE70D", ink, 7, margin: new Thickness(2, 2, 0, 0)) },
        };
    }

    // "abc" drawn as text over a dotted 1.2 point underline
    private static UIElement Abc(Brush ink)
    {
        return new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center, Children =
            {
                new TextBlock { Text = "abc", FontFamily = TextFont, FontSize = 10, FontWeight = FontWeights.SemiBold,
                    Foreground = ink, LineHeight = 10, LineStackingStrategy = LineStackingStrategy.BlockLineHeight },
                new Line { X1 = 0.5, X2 = 16, Y1 = 1, Y2 = 1, Stroke = ink, StrokeThickness = 1.2,
                    StrokeDashArray = new DoubleCollection { 1, 1.5 }, Height = 2 },
            },
        };
    }

    private static TextBlock Icon(string glyph, Brush ink, double size,
        Thickness margin = default)
    {
        return new TextBlock
        {
            Text = glyph,
            FontFamily = IconFont,
            FontSize = size,
            Foreground = ink,
            Margin = margin,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
    }

    // an I-beam text cursor drawn as a path
    private static UIElement TextCursor(Brush ink) => new Path
    {
        Data = Geometry.Parse("M5,3 L7,3 L9,4.5 L11,3 L13,3 M9,4.5 L9,13.5 M5,15 L7,15 L9,13.5 L11,15 L13,15"),
        Stroke = ink, StrokeThickness = 1.5,
        StrokeLineJoin = PenLineJoin.Round,
        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
    };

    // the correcting symbol is a 1.6 point sine wave - 4.2 point amplitude,
    // 15 point period - sliding one period across a 30 point track whose
    // edges fade it; it holds still when it does not move
    private static UIElement Wave(Brush ink, bool moves)
    {
        const double Amplitude = 4.2;
        var figure = new PathFigure { StartPoint = new Point(-15, 5) };
        // Three periods are drawn, from -15 to 30, centred on y = 5. Sliding the path one 15-point
        // period shows the same curve, so the jump back from 15 to 0 cannot be seen. The crest
        // stays within 0.8..9.2, and with half the 1.6 stroke added the line fills the 10-point
        // track exactly.
        for (double x = -15; x <= 30.01; x += 0.5)
            figure.Segments.Add(new LineSegment(new Point(x,
                5 - Amplitude * Math.Sin(2 * Math.PI * x / 15)), true));
        var offset = new TranslateTransform();
        var path = new Path
        {
            Data = new PathGeometry([figure]),
            Stroke = ink, StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            RenderTransform = offset,
        };
        // Without AutoReverse the offset restarts at 0 every 0.9 seconds, and that restart is the
        // seamless one-period step.
        if (moves) offset.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(0, 15, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever });
        // the fade at the track's edges is this opacity mask
        var track = new Canvas
        {
            Width = SignalWidth, Height = SignalHeight, ClipToBounds = true,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Children = { path },
            OpacityMask = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Colors.Transparent, 0),
                new GradientStop(Colors.Black, 0.2),
                new GradientStop(Colors.Black, 0.8),
                new GradientStop(Colors.Transparent, 1),
            }, 0),
        };
        return track;
    }

    // the translate signal is a shuttle - a 5 point dot that walks the
    // track between two faint 3 point dots at its ends; when it does not
    // move, the dot rests in the middle
    private static UIElement Shuttle(Brush ink, bool moves)
    {
        var track = new Canvas
        {
            Width = SignalWidth, Height = SignalHeight,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // The end dots sit at 0 and 27, so their 3-point width reaches each edge of the 30-point
        // track. A top of 3.5 centres them on y = 5.
        foreach (var x in new double[] { 0, 27 })
        {
            var end = new Ellipse { Width = 3, Height = 3, Fill = ink, Opacity = .35 };
            Canvas.SetLeft(end, x);
            Canvas.SetTop(end, 3.5);
            track.Children.Add(end);
        }
        var dot = new Ellipse { Width = 5, Height = 5, Fill = ink };
        // Top 2.5 and left 12.5 centre the 5-point dot at (15, 5). While the animation runs it
        // overrides this left and walks the dot from 0 to 25, so it touches both ends, taking 2.2
        // seconds per round trip.
        Canvas.SetTop(dot, 2.5);
        Canvas.SetLeft(dot, 12.5);
        if (moves) dot.BeginAnimation(Canvas.LeftProperty,
            new DoubleAnimation(0, 25, TimeSpan.FromSeconds(1.1)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } });
        track.Children.Add(dot);
        return track;
    }
}
