/*
 * Draws a scaled mock-up of the taskbar over a sample wallpaper, and makes the small per-shape
 * thumbnails. SetTaskbar supplies the geometry and bar colour, Show supplies the look, and each of
 * them, like every size change, calls Redraw. Redraw empties the canvas and rebuilds it in layer
 * order: wallpaper, glows, a sample window, an optional shadow, the surface fill and then the
 * icons and tray. Rounded is shared with Redraw for each segment, and Thumbnail builds a separate
 * Preview with a fixed small layout and a preset look.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TaskNest.Core;
using TaskNest.Shell;
using Brush = System.Windows.Media.Brush;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace TaskNest.UI;

/// A taskbar-shaped mock-up that mirrors the real overlay: the live wallpaper as backdrop,
/// the pills stand-in, and the surface-dependent fill drawn exactly the way the overlay draws it. Clean in
/// every theme, animated in none. Used as the Settings hero and as the three option thumbnails.
sealed class Preview : Border
{
    /// <summary>
    /// Clips the glows, which extend past the edges, to the preview's bounds.
    /// </summary>
    readonly Canvas _canvas = new() { ClipToBounds = true };
    TaskbarLayout? _layout;
    Color _barColour = Color.FromRgb(0x1F, 0x1F, 0x1F);
    BarLook _look = new();

    public Preview()
    {
        CornerRadius = new CornerRadius(12);
        ClipToBounds = true;
        Child = _canvas;
        // Every resize rebuilds the whole canvas, because all positions are multiplied by a scale
        // taken from ActualWidth.
        SizeChanged += (_, _) => Redraw();
        SnapsToDevicePixels = true;
    }

    public void SetTaskbar(TaskbarLayout? layout, Color colour)
    {
        _layout = layout;
        _barColour = colour;
        Redraw();
    }

    public void Show(BarLook look)
    {
        _look = look.Clone();
        Redraw();
    }

    static TaskbarLayout Typical() => new(new PixelRect(0, 0, 1920, 48), 1.0, BarEdge.Bottom,
        [new PixelRect(12, 0, 44, 48), new PixelRect(700, 0, 520, 48)], 1, new PixelRect(1590, 0, 330, 48));

    void Redraw()
    {
        _canvas.Children.Clear();
        var width = ActualWidth; var height = ActualHeight;
        // The canvas is cleared first, so a preview under 20 px in either direction is left blank.
        if (width < 20 || height < 20) return;
        // A layout with neither groups nor a tray falls back to Typical. With a 600 px wide
        // preview, the 1920-wide fallback gives scale 0.3125 and a bar 15 px high at the bottom.
        var layout = _layout is { HasGroups: true } or { Tray: not null } ? _layout : Typical();
        var scale = width / layout.Size.Width;
        var barHeight = layout.Size.Height * scale;
        var barTop = height - barHeight;

        // The wallpaper: our default gradient, with a few soft glows so the Frosted tint has something to show through
        _canvas.Children.Add(new System.Windows.Shapes.Rectangle
        {
            Width = width, Height = height,
            Fill = new LinearGradientBrush(Color.FromRgb(0x3B, 0x2A, 0x7A), Color.FromRgb(0x1A, 0x8F, 0xB8), 20),
        });
        _canvas.Children.Add(Glow(width * 0.15, height * 0.10, width * 0.5, Color.FromArgb(0x70, 0xFF, 0x7A, 0xC8)));
        _canvas.Children.Add(Glow(width * 0.75, height * 0.00, width * 0.45, Color.FromArgb(0x60, 0x7B, 0xE0, 0xFF)));
        // Fake app window, starting at 8% of the height and ending 8% of the height above the bar,
        // with at least 10 px of height.
        var win = new Border
        {
            Width = width * 0.46, Height = Math.Max(10, barTop - height * 0.16), CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Color.FromArgb(0xD8, 0xF4, 0xF5, 0xF8)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(64, 0, 0, 0)), BorderThickness = new Thickness(1),
        };
        Canvas.SetLeft(win, width * 0.27); Canvas.SetTop(win, height * 0.08);
        _canvas.Children.Add(win);

        var segments = Shapes.Compute(_look, layout);
        // With no segments the bar is one full-width rectangle, which is also why it never gets a
        // shadow.
        var whole = segments.Count == 0; // the Windows rectangle

        Geometry Outline()
        {
            if (whole) return new RectangleGeometry(new Rect(0, barTop, width, barHeight));
            var group = new GeometryGroup();
            foreach (var s in segments)
                group.Children.Add(Rounded(new Rect(s.Rect.X * scale, barTop + s.Rect.Y * scale, s.Rect.Width * scale, s.Rect.Height * scale),
                    s.Radius * scale, s.SquareTop, s.SquareBottom));
            return group;
        }
        var outline = Outline();
        // Frosted and Tint fill the whole bar strip, not the segment shapes, so their outline
        // serves only to clip the icons.
        var floating = _look.Surface is Surface.Frosted or Surface.Tint;

        if (!whole && !floating && _look.Shadow)
        {
            // ShadowStrength 0–100 maps to an alpha fraction of 0.15–0.70. For example, 50 gives
            // 0.425, so alpha is 108. The shadow is blurred and moved 2*scale down.
            var darkness = 0.15 + 0.55 * _look.ShadowStrength / 100;
            _canvas.Children.Add(new System.Windows.Shapes.Path
            {
                Data = outline, Fill = new SolidColorBrush(Color.FromArgb((byte)(255 * darkness), 0, 0, 0)),
                Effect = new BlurEffect { Radius = Math.Max(4, 16 * scale * 1.6) },
                RenderTransform = new TranslateTransform(0, 2 * scale),
            });
        }

        Color TintColour()
        {
            // Only the low 24 bits are used, so any alpha byte is dropped. A Tint that cannot be
            // parsed becomes mid grey.
            uint colour = _look.Tint == "accent" ? (uint)SystemTheme.Accent : (Colours.Parse(_look.Tint) ?? 0xFF808080) & 0xFFFFFF;
            return Color.FromRgb((byte)(colour >> 16), (byte)(colour >> 8), (byte)colour);
        }

        var fillGeometry = outline;
        // Opacity sets the SeeThrough alpha. Frosted goes from 0.25 to 0.85 with TintStrength, so
        // 50 gives 0.55 and alpha 140. Tint has a floor of 10, so its alpha is at least 0.37.
        Brush fill = _look.Surface switch
        {
            Surface.SeeThrough => new SolidColorBrush(WithAlpha(_barColour, _look.Opacity / 100.0)),
            Surface.Frosted => new SolidColorBrush(WithAlpha(
                SystemTheme.TaskbarDark ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xF3, 0xF3, 0xF3),
                0.25 + 0.60 * _look.TintStrength / 100.0)),
            Surface.Tint => new SolidColorBrush(WithAlpha(TintColour(), 0.30 + 0.70 * Math.Max(10, _look.TintStrength) / 100.0)),
            _ => new SolidColorBrush(_barColour),
        };
        if (floating) fillGeometry = new RectangleGeometry(new Rect(0, barTop, width, barHeight));
        // For the floating surfaces, a second gradient lies under the translucent fill and stands
        // in for the backdrop seen through the bar.
        if (floating)
        {
            _canvas.Children.Add(new System.Windows.Shapes.Path
            {
                Data = fillGeometry,
                Fill = new LinearGradientBrush(Color.FromRgb(0x4A, 0x3E, 0x8E), Color.FromRgb(0x3A, 0x9C, 0xC0), 0),
            });
        }
        _canvas.Children.Add(new System.Windows.Shapes.Path { Data = fillGeometry, Fill = fill });

        // The pills stand-in
        var drawing = new Canvas { Width = width, Height = height, Clip = outline, Opacity = _look.Surface == Surface.SeeThrough ? Math.Max(0.35, _look.Opacity / 100.0) : 1 };
        // Light ink is used on a dark bar colour, or on a floating surface in the dark taskbar
        // theme. Otherwise the ink is dark.
        var ink = !Colours.IsLight((_barColour.R << 16) | (_barColour.G << 8) | _barColour.B) || (floating && SystemTheme.TaskbarDark)
            ? Color.FromArgb(230, 255, 255, 255) : Color.FromArgb(208, 32, 32, 40);
        var cell = layout.Size.Height * 0.84 * scale;
        var dot = Math.Max(3, layout.Size.Height * 0.4 * scale);
        var icons = new[] { Color.FromRgb(0x4C, 0xC2, 0xFF), Color.FromRgb(0xFF, 0xB9, 0x00), Color.FromRgb(0x7B, 0x4D, 0xFF), Color.FromRgb(0x16, 0xC4, 0x7F), Color.FromRgb(0xF2, 0x50, 0x22), ink };
        var swatch = 0;
        foreach (var group in layout.Groups)
        {
            // The icon count is about group width divided by 84% of bar height, and at least 1.
            // For example, 520 / 40.32 rounds to 13 icons. The swatch colours carry on from one
            // group to the next.
            var count = Math.Max(1, (int)Math.Round(group.Width / (layout.Size.Height * 0.84)));
            var w = group.Width * scale / count;
            for (var n = 0; n < count; n++)
            {
                var icon = new Border { Width = dot, Height = dot, CornerRadius = new CornerRadius(dot * 0.25), Background = new SolidColorBrush(icons[swatch++ % icons.Length]) };
                Canvas.SetLeft(icon, group.X * scale + w * n + (w - dot) / 2);
                Canvas.SetTop(icon, barTop + (barHeight - dot) / 2);
                drawing.Children.Add(icon);
            }
        }
        if (layout.Tray is { } tray)
        {
            var left = tray.X * scale + cell * 0.3;
            // Bars under 16 px high get two tray dots and no clock. Taller ones get three dots and
            // a clock.
            var twoRows = barHeight >= 16;
            for (var n = 0; n < (twoRows ? 3 : 2); n++)
            {
                var icon = new System.Windows.Shapes.Ellipse { Width = dot * 0.6, Height = dot * 0.6, Fill = new SolidColorBrush(ink) };
                Canvas.SetLeft(icon, left + n * dot * 1.2); Canvas.SetTop(icon, barTop + (barHeight - dot * 0.6) / 2);
                drawing.Children.Add(icon);
            }
            if (twoRows)
            {
                var clock = new TextBlock { Text = "12:30", FontSize = Math.Max(6, barHeight * 0.32), Foreground = new SolidColorBrush(ink) };
                // The clock has not been laid out yet, so Measure is needed before DesiredSize can
                // right-align it half a cell in from the tray's right edge.
                clock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(clock, tray.Right * scale - clock.DesiredSize.Width - cell * 0.5);
                Canvas.SetTop(clock, barTop + (barHeight - clock.DesiredSize.Height) / 2);
                drawing.Children.Add(clock);
            }
        }
        _canvas.Children.Add(drawing);
    }

    static System.Windows.Shapes.Ellipse Glow(double x, double y, double size, Color colour)
    {
        var glow = new System.Windows.Shapes.Ellipse { Width = size, Height = size, Fill = new RadialGradientBrush(colour, Color.FromArgb(0, colour.R, colour.G, colour.B)) };
        Canvas.SetLeft(glow, x - size / 2); Canvas.SetTop(glow, y - size / 2);
        return glow;
    }

    /// <summary>
    /// Alpha is clamped to 0..1 before scaling, so out-of-range opacity or strength values cannot
    /// overflow the byte.
    /// </summary>
    static Color WithAlpha(Color c, double alpha) => Color.FromArgb((byte)Math.Round(255 * Math.Clamp(alpha, 0, 1)), c.R, c.G, c.B);

    /// A rounded (or, for the Bars look, square on one side) rectangle geometry.
    public static Geometry Rounded(Rect r, double radius, bool squareTop, bool squareBottom)
    {
        // Radius is limited to half the shorter side and to at least 0, so corners never overlap.
        radius = Math.Max(0, Math.Min(radius, Math.Min(r.Width, r.Height) / 2));
        if (!squareTop && !squareBottom) return new RectangleGeometry(r, radius, radius);
        // Nonzero fill makes the two rectangles a union, so the square half paints over the
        // rounded corners on its side.
        var group = new GeometryGroup { FillRule = FillRule.Nonzero };
        group.Children.Add(new RectangleGeometry(r, radius, radius));
        // Square off one edge by filling that half with a square rectangle, or both edges by
        // filling the whole rectangle
        var half = r.Height / 2;
        group.Children.Add(new RectangleGeometry(squareTop && squareBottom ? r : squareTop ? new Rect(r.Left, r.Top, r.Width, half) : new Rect(r.Left, r.Top + half, r.Width, half)));
        return group;
    }

    /// <summary>
    /// Builds a 150×46 preview of a preset with no shadow, on a 300-wide layout, giving scale 0.5
    /// and a 24 px bar that shows the clock. Margins, corner radius and dock padding are fixed for
    /// every thumbnail. SetTaskbar runs before Show, so the first draw uses the default look until
    /// Show redraws.
    /// </summary>
    public static FrameworkElement Thumbnail(BarShape shape, bool dark)
    {
        var look = BarLook.Preset(shape);
        look.Shadow = false;
        var element = new Preview { Width = 150, Height = 46, CornerRadius = new CornerRadius(8), IsHitTestVisible = false };
        var layout = new TaskbarLayout(new PixelRect(0, 0, 300, 48), 1, BarEdge.Bottom,
            [new PixelRect(4, 0, 30, 48), new PixelRect(100, 0, 110, 48)], 1, new PixelRect(236, 0, 64, 48));
        element.SetTaskbar(layout, dark ? Color.FromRgb(0x1F, 0x1F, 0x1F) : Color.FromRgb(0xEE, 0xEE, 0xEE));
        // The thumbnail previews its own preset, detached from the user's saved settings
        look.MarginLeft = look.MarginRight = (shape == BarShape.Windows) ? 0 : 10;
        if (shape != BarShape.Edge && shape != BarShape.Windows) look.MarginTop = look.MarginBottom = 7;
        look.CornerRadius = 14;
        look.DockPadding = 8;
        element.Show(look);
        return element;
    }
}
