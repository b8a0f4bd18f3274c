using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Galsaria.Core;
using Rect = System.Windows.Rect;

namespace Galsaria.Welcome;

/// <summary>
/// The key chip: the lining's band across a woven cloth tile, in 1024 logical units.
/// </summary>
static class Emblem
{
    /// <summary>
    /// The rounded tile, the band across its lower part, and the band's top edge.
    /// </summary>
    static readonly Geometry Tile = new RectangleGeometry(new Rect(100, 100, 824, 824), 185.4, 185.4);
    /// <summary>
    /// The control point (512,586) is the midpoint of the curve's ends, so the band's top edge is
    /// straight, rising 108 units left to right. It reaches past the tile (60 and 964 against 100
    /// and 924, foot 980 against 924), so the Tile clip trims its sides and foot.
    /// </summary>
    static readonly Geometry Band = Geometry.Parse("M60,640 Q512,586 964,532 L964,980 L60,980 Z");
    /// <summary>
    /// Must repeat the band's top segment exactly, or the stitch leaves the band's edge.
    /// </summary>
    static readonly Geometry HemLine = Geometry.Parse("M60,640 Q512,586 964,532");

    /// <summary>
    /// The weave, one 16-unit period: eight thread squares and their relative strengths.
    /// </summary>
    static readonly (Rect Rect, double Alpha)[] Weave =
    [
        (new(0.0, 0.8, 8.0, 2.8), 1.00),
        (new(0.0, 4.4, 8.0, 2.8), 0.75),
        (new(8.8, 0.0, 2.8, 8.0), 0.60),
        (new(12.4, 0.0, 2.8, 8.0), 0.85),
        (new(0.8, 8.0, 2.8, 8.0), 0.85),
        (new(4.4, 8.0, 2.8, 8.0), 0.60),
        (new(8.0, 8.8, 8.0, 2.8), 1.00),
        (new(8.0, 12.4, 8.0, 2.8), 0.75),
    ];

    /// <summary>The emblem for a lining, in the dark or the light skin.</summary>
    public static FrameworkElement Art(Lining lining, bool isDark)
    {
        // All coordinates below are in this 1024-unit square.
        const double u = 1024;
        var canvas = new Canvas { Width = u, Height = u };

        // Everything here is clipped to the rounded tile; the outline goes on the outer canvas so
        // its stroke is not cut in half.
        var clipped = new Canvas { Width = u, Height = u, Clip = Tile };
        var whole = new Rect(0, 0, u, u);

        // Luminance above 0.5 counts as light; a mid grey 0x808080 gives about 0.216, so it gets
        // white threads.
        var liningIsLight = Luminance(lining.Icon.C) > 0.5;
        var threadBase = isDark ? Colors.White : Color.FromRgb(0x28, 0x24, 0x1c);

        // Cloth.
        clipped.Children.Add(Fill(whole, new SolidColorBrush(isDark ? WelcomeLook.DarkCloth : WelcomeLook.LightCloth)));
        // The woven warp.
        clipped.Children.Add(Fill(whole, WeaveBrush(threadBase, isDark ? 0.07 : 0.11)));
        // Top-left light, lining-blind.
        clipped.Children.Add(Fill(whole, new RadialGradientBrush(
            Color.FromArgb(isDark ? (byte)15 : (byte)140, 255, 255, 255),
            Color.FromArgb(0, 255, 255, 255))
        {
            // Absolute mapping puts the centre at 28% and 18% of the 1024 square and the radius at
            // 90% of it.
            MappingMode = BrushMappingMode.Absolute,
            Center = new Point(286.7, 184.3),
            GradientOrigin = new Point(286.7, 184.3),
            RadiusX = 921.6,
            RadiusY = 921.6
        }));
        // A soft, blurred shadow of the band, lifted 8 units.
        clipped.Children.Add(new Path { Data = Band, Fill = new SolidColorBrush(Color.FromArgb(isDark ? (byte)128 : (byte)61, 0, 0, 0)),
            RenderTransform = new TranslateTransform(0, 72 - 80), Effect = new BlurEffect { Radius = 28 } });

        // The band, lining-filled, along a near-vertical ramp.
        var glow = new Point(0, 560);
        // The ramp runs 364 units down and 40 across, from y 560, within the 532–640 span of the
        // band's top edge, to 924, the tile's bottom.
        var shade = new Point(40, 924);
        if (lining.IsStriped)
        {
            // Slanted lining-coloured streaks over the stripe colour, then a shade towards the bottom.
            var plain = new Canvas { Width = u, Height = u, Clip = Band };
            // Clipped to the band so the streaks stay inside it.
            plain.Children.Add(Fill(whole, new SolidColorBrush(WelcomeLook.Of(Lining.Stripe))));
            // The rotation turns about the canvas origin, so the strips start at -200 and run 1500
            // long to still cover the band after the 7° turn. 20-unit strips every 44 leave 24
            // units of stripe colour between them.
            var streaks = new Canvas { Width = u, Height = u, RenderTransform = new RotateTransform(-7) };
            for (double x = -200; x < 1300; x += 44)
                streaks.Children.Add(Fill(new Rect(x, -200, 20, 1500), new SolidColorBrush(WelcomeLook.Of(lining.Icon.C))));
            plain.Children.Add(streaks);
            clipped.Children.Add(plain);
            // Transparent up to 55% of the ramp, then darkening to 64/255 black at its end.
            clipped.Children.Add(new Path { Data = Band,
                Fill = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new(Color.FromArgb(0, 0, 0, 0), 0),
                        new(Color.FromArgb(0, 0, 0, 0), 0.55),
                        new(Color.FromArgb(64, 0, 0, 0), 1),
                    }, glow, shade) { MappingMode = BrushMappingMode.Absolute } });
        }
        else
        {
            clipped.Children.Add(new Path { Data = Band,
                Fill = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new(WelcomeLook.Of(lining.Icon.Hi), 0),
                        new(WelcomeLook.Of(lining.Icon.C), .16),
                        new(WelcomeLook.Of(lining.Icon.C), .55),
                        new(WelcomeLook.Of(lining.Icon.Deep), 1),
                    }, glow, shade) { MappingMode = BrushMappingMode.Absolute } });
        }
        // The woven band: dark threads on a light lining, white ones on a dark lining.
        clipped.Children.Add(new Path { Data = Band, Fill = WeaveBrush(liningIsLight ? Color.FromRgb(0x28, 0x24, 0x1c) : Colors.White, liningIsLight ? 0.11 : 0.09) });
        // The hem stitch: black over a lighter band, white over a darker one.
        clipped.Children.Add(new Path { Data = HemLine,
            Stroke = new SolidColorBrush(liningIsLight
                ? Color.FromArgb(36, 0, 0, 0)
                : Color.FromArgb(isDark ? (byte)51 : (byte)82, 255, 255, 255)),
            StrokeThickness = 4 });

        canvas.Children.Add(clipped);

        canvas.Children.Add(new Path { Data = Tile, Stroke = new SolidColorBrush(isDark
            ? Color.FromArgb(26, 255, 255, 255)
            : Color.FromArgb(20, 0, 0, 0)), StrokeThickness = 2 });
        return canvas;
    }

    static Rectangle Fill(Rect rect, System.Windows.Media.Brush brush)
    {
        var rectangle = new Rectangle { Width = rect.Width, Height = rect.Height, Fill = brush };
        Canvas.SetLeft(rectangle, rect.X);
        Canvas.SetTop(rectangle, rect.Y);
        return rectangle;
    }

    static DrawingBrush WeaveBrush(Color thread, double alpha)
    {
        // 16 logical units, one period on each axis, eight squares.
        var tile = new DrawingGroup();
        tile.Children.Add(new GeometryDrawing(System.Windows.Media.Brushes.Transparent, null,
            new RectangleGeometry(new Rect(0, 0, 16, 16))));
        foreach (var (rect, relative) in Weave)
        {
            // Each square's alpha is round(255 × alpha × relative): at 0.07, a 1.00 thread gets 18
            // and a 0.60 thread 11.
            tile.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromArgb(
                (byte)Math.Round(255 * alpha * relative), thread.R, thread.G, thread.B)), null,
                new RectangleGeometry(rect, 1.4, 1.4)));
        }
        // A Viewport equal to the Viewbox draws one period per 16 units; at the header's 96/1024
        // scale that is 1.5 px.
        return new DrawingBrush(tile)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 16, 16),
            ViewportUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, 16, 16),
            ViewboxUnits = BrushMappingMode.Absolute
        };
    }

    static double Luminance(Rgb rgb)
    {
        static double Channel(int value)
        {
            var c = value / 255.0;
            // Converts an sRGB channel to linear light before the luminance weights are applied.
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
        // >> binds tighter than &, so these take bits 16–23, 8–15 and 0–7 of Hex as red, green and
        // blue.
        return 0.2126 * Channel((int)rgb.Hex >> 16 & 255) + 0.7152 * Channel((int)rgb.Hex >> 8 & 255) + 0.0722 * Channel((int)rgb.Hex & 255);
    }
}
