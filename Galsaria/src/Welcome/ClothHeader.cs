using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Galsaria.Core;
using Rect = System.Windows.Rect;

namespace Galsaria.Welcome;

/// <summary>
/// The lining's bottom edge, with the key chip sewn onto it.
///
/// Animated: the hem runs out to its edge, the stitch follows, then the emblem drops
/// from 14 px above, overshoots by 2 px and springs back. Without motion the header
/// and the emblem fade in.
/// </summary>
static class ClothHeader
{
    public const double Height = 118;
    public const double EmblemSize = 96;

    /// <summary>
    /// The emblem's top at 68 plus its 96 height ends at 164, which is 46 past the 118 header.
    /// </summary>
    private const double Overhang = 46;
    private const double EmblemLeft = 22.625;

    /// <summary>The cloth with its stitch and hem, and the emblem that sits over it.</summary>
    public static (FrameworkElement Header, FrameworkElement Emblem) Build(
        WelcomeLook look, bool sews)
    {
        // Clipping keeps the 620-long stitch and the tiled weave inside the header's bounds.
        var cloth = new Grid { Height = Height, VerticalAlignment = VerticalAlignment.Top, ClipToBounds = true };

        Shape stitch;
        Shape hem;
        if (look.IsHighContrast)
        {
            // HC is monochrome; a cloth weave would read as a decoration.
            cloth.Children.Add(new Rectangle { Fill = SystemColors.WindowBrush });
            stitch = new Line { Stroke = SystemColors.WindowTextBrush };
            hem = new Rectangle { Fill = SystemColors.WindowTextBrush, Height = 2 };
        }
        else
        {
            // Children draw in the order added: base colour, then the two faint thread layers,
            // with the stitch and hem added last so they lie on top.
            cloth.Children.Add(new Rectangle { Fill = new SolidColorBrush(look.Cloth) });
            cloth.Children.Add(new Rectangle { Fill = Threads(look.IsDark, horizontal: true) });
            cloth.Children.Add(new Rectangle { Fill = Threads(look.IsDark, horizontal: false) });
            stitch = new Line { Stroke = new SolidColorBrush(WelcomeLook.WithAlpha(WelcomeLook.Of(look.Lining.Icon.C), 0.7)) };
            hem = new Rectangle { Fill = Hem(look.Lining), Height = 4 };
        }
        // Both branches create a Line, so the cast below holds; with X1 left at 0 the stitch runs
        // 620 px along Y 0.
        stitch.StrokeThickness = 1.5;
        // WPF scales dash lengths by StrokeThickness: 2.667 × 1.5 gives 4 px dashes, 2 × 1.5 gives
        // 3 px gaps.
        stitch.StrokeDashArray = [2.6666666666666665, 2];
        ((Line)stitch).X2 = 620;
        stitch.VerticalAlignment = VerticalAlignment.Bottom;
        // Sits 9 px up from the bottom, clear of the 4 px hem (2 px in high contrast).
        stitch.Margin = new Thickness(0, 0, 0, 9);
        hem.VerticalAlignment = VerticalAlignment.Bottom;
        cloth.Children.Add(stitch);
        cloth.Children.Add(hem);

        // Top 68 + 96 = 164 reaches 46 px below the 118 px header, which clips, so the emblem is
        // returned separately for the caller to lay over it.
        var emblem = new Grid
        {
            Width = EmblemSize,
            Height = EmblemSize,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(EmblemLeft, 68, 0, 0),
            Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                Opacity = 0.22,
                BlurRadius = 16,
                ShadowDepth = 8,
                Direction = 270
            }
        };
        // The Viewbox scales the 1024-unit art down to 96 px, a factor of 0.09375.
        emblem.Children.Add(new Viewbox { Child = Emblem.Art(look.Lining, look.IsDark) });

        // Without sews nothing animates: both elements show at full opacity, the emblem at its
        // Margin and full size.
        if (sews) Sew(look.Animates, cloth, stitch, hem, emblem);
        return (cloth, emblem);
    }

    /// <summary>
    /// Cloth first, then the thread laying itself along, then the chip.
    ///
    ///   0.0   hem, 0.70 s from the left (ease out)
    ///   0.1   stitch, 0.90 s from the left (ease out)
    ///   0.35  chip, dropping from 14 px above to 2 px past rest in 0.42 s, then
    ///         springing back in 0.18 s; it grows from 0.96 and fades in over 0.42 s
    /// </summary>
    static void Sew(bool animates, FrameworkElement header, Shape stitch, Shape hem, FrameworkElement emblem)
    {
        if (!animates)
        {
            // No motion: fade in.
            var settle = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            header.BeginAnimation(UIElement.OpacityProperty, settle);
            emblem.BeginAnimation(UIElement.OpacityProperty, settle);
            return;
        }

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // The hem runs 0–700 ms and the stitch 100–1000 ms, sharing one ease-out curve.
        Run(hem, TimeSpan.Zero, TimeSpan.FromMilliseconds(700), ease);
        Run(stitch, TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(900), ease);

        // The emblem is placed by its Margin; the transform offsets it from there, Y down.
        var translate = new TranslateTransform(0, -14);
        // Centred at 48, 48 so the chip grows about its middle rather than its top-left corner.
        var scaled = new ScaleTransform(0.96, 0.96,
            EmblemSize / 2, EmblemSize / 2);
        // Scale applies before translate, so the 14 px drop is not shrunk by the 0.96 scale.
        emblem.RenderTransform = new TransformGroup { Children = [scaled, translate] };
        // A local 0 keeps the chip hidden for the 350 ms before its opacity animation begins.
        emblem.Opacity = 0;

        var rise = TimeSpan.FromMilliseconds(350);
        var rising = new DoubleAnimationUsingKeyFrames();
        // Y holds at -14 from 0 to 350 ms, eases to +2 at 770 ms, then springs back to 0 at 950
        // ms, where the default HoldEnd leaves it.
        rising.KeyFrames.Add(new DiscreteDoubleKeyFrame(-14, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // Hold above until the cloth has run, or the chip arrives first.
        rising.KeyFrames.Add(new DiscreteDoubleKeyFrame(-14, KeyTime.FromTimeSpan(rise)));
        rising.KeyFrames.Add(new EasingDoubleKeyFrame(2,
            KeyTime.FromTimeSpan(rise + TimeSpan.FromMilliseconds(420)),
            ease));
        // The spring-back eases out: fast off the overshoot, gentle as it arrives.
        rising.KeyFrames.Add(new EasingDoubleKeyFrame(0,
            KeyTime.FromTimeSpan(rise + TimeSpan.FromMilliseconds(600)),
            new QuadraticEase { EasingMode = EasingMode.EaseOut }));
        translate.BeginAnimation(TranslateTransform.YProperty, rising);

        // from 0.96 to 1
        var chipSize = new DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(420))
        {
            BeginTime = rise,
            EasingFunction = ease
        };
        // One animation on both axes keeps the scale uniform.
        scaled.BeginAnimation(ScaleTransform.ScaleXProperty, chipSize);
        scaled.BeginAnimation(ScaleTransform.ScaleYProperty, chipSize);
        emblem.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(420))
            { BeginTime = rise, EasingFunction = ease });
    }

    /// <summary>
    /// One thread laying itself along: ScaleX from the left.
    /// </summary>
    static void Run(Shape shape, TimeSpan delay, TimeSpan duration, System.Windows.Media.Animation.IEasingFunction curve)
    {
        // A base ScaleX of 0 hides the shape during any BeginTime delay, such as the stitch's 100
        // ms.
        var scale = new ScaleTransform(0, 1);
        // Origin at the left edge, halfway down, so the shape extends rightwards.
        shape.RenderTransformOrigin = new Point(0, 0.5);
        shape.RenderTransform = scale;
        scale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(0, 1, duration) { BeginTime = delay, EasingFunction = curve });
    }

    /// <summary>
    /// One direction of the cloth weave: one DrawingBrush, tiled.
    /// </summary>
    static Brush Threads(bool isDark, bool horizontal)
    {
        // A faint line per tile: white on a dark cloth, black on a light one.
        var against = horizontal
            ? isDark ? Color.FromArgb(11, 255, 255, 255) : Color.FromArgb(10, 0, 0, 0)
            : isDark ? Color.FromArgb(10, 255, 255, 255) : Color.FromArgb(9, 0, 0, 0);

        // Horizontal: a 3×1 bar in a 3 px tile, one 1 px line every 3 px. Vertical: a 2×4 bar in a
        // 4 px tile, a 2 px column every 4 px. A Viewbox equal to the Viewport, with Stretch None,
        // draws the tile at 1:1.
        var sizeDp = horizontal ? new Rect(0, 0, 3, 3) : new Rect(0, 0, 4, 4);
        var tileDp = horizontal ? new Rect(0, 0, 3, 1) : new Rect(0, 0, 2, 4);

        var tile = new DrawingBrush(new GeometryDrawing(new SolidColorBrush(against), null,
            new RectangleGeometry(tileDp)))
        {
            TileMode = TileMode.Tile,
            Viewport = sizeDp,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewbox = sizeDp,
            ViewboxUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.None,
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top
        };
        // Once frozen, the brush is read-only and can't be changed or animated.
        tile.Freeze();
        return tile;
    }

    /// <summary>
    /// The hem bar: the lining's stripes, or its gradient.
    /// </summary>
    static Brush Hem(Lining lining)
    {
        if (lining.IsStriped)
        {
            // An 18×4 tile: the base colour across all of it, then the stripe over x 9–18, giving
            // alternating 9 px bands at the hem's 4 px height.
            var tile = new DrawingGroup();
            var baseColor = WelcomeLook.Of(lining.Icon.C);
            var stripe = WelcomeLook.Of(Lining.Stripe);
            tile.Children.Add(new GeometryDrawing(new SolidColorBrush(baseColor), null,
                new RectangleGeometry(new Rect(0, 0, 18, 4))));
            tile.Children.Add(new GeometryDrawing(new SolidColorBrush(stripe), null,
                new RectangleGeometry(new Rect(9, 0, 9, 4))));
            return new DrawingBrush(tile)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 18, 4),
                ViewportUnits = BrushMappingMode.Absolute
            };
        }

        // Mid stop at 30%, a vertical ramp from the light top to the deep bottom.
        var stops = new GradientStopCollection
        {
            new(WelcomeLook.Of(lining.Icon.Hi), 0),
            new(WelcomeLook.Of(lining.Icon.C), 0.3),
            new(WelcomeLook.Of(lining.Icon.Deep), 1)
        };
        // An angle of 90 runs the gradient top to bottom; on the 4 px hem the mid stop falls 1.2
        // px down.
        return new LinearGradientBrush(stops, 90);
    }
}
