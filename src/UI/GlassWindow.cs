/*
 * Turns a window into a glass dialog with the system transient backdrop, dark mode that follows
 * the system theme, and radial glow spots behind the content. Dress is the entry point: it merges
 * the theme dictionary, builds the glow grid, applies the window settings and returns a root grid
 * with the glow as its first child, so content added later draws above it. In high-contrast mode
 * the glow is collapsed and the window keeps its normal background.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using TaskNest.Shell;
using Color = System.Windows.Media.Color;

namespace TaskNest.UI;

/// <summary>
/// Transparent window with the system acrylic backdrop, dark mode following the
/// system theme and soft coloured glow spots behind the content.
/// </summary>
internal static class GlassWindow
{
    public static void Apply(Window window, UIElement glow)
    {
        if (SystemTheme.HighContrast)
        {
            glow.Visibility = Visibility.Collapsed;
            return;
        }
        window.Background = Brushes.Transparent;

        if (!SystemTheme.Dark)
        {
            // In light mode these window-level brushes take precedence over the same keys in the
            // merged theme dictionary. In dark mode the theme's own brushes are used.
            window.Resources["GlassCard"] = Gradient(0xB8, 0x80, 0.35);
            window.Resources["GlassCardHover"] = Gradient(0xE0, 0xB0, 0.35);
            window.Resources["GlassPanel"] = Gradient(0x99, 0x55, 0.40);
            window.Resources["GlassRim"] = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF), 0),
                    new GradientStop(Color.FromArgb(0x38, 0x60, 0x70, 0x98), 0.4),
                    new GradientStop(Color.FromArgb(0x26, 0x60, 0x70, 0x98), 0.65),
                    new GradientStop(Color.FromArgb(0xD0, 0xFF, 0xFF, 0xFF), 1)
                }
            };
        }

        // Hooked rather than called directly, because the handle exists only once the source is
        // created, so Apply must run before the window is shown.
        window.SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (HwndSource.FromHwnd(hwnd) is { } source)
                source.CompositionTarget.BackgroundColor = Colors.Transparent;
            var margins = new Native.MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
            Native.DwmExtendFrameIntoClientArea(hwnd, ref margins);
            var useDark = SystemTheme.Dark ? 1 : 0;
            var backdrop = Native.DWMSBT_TRANSIENTWINDOW;
            Native.DwmSetWindowAttribute(hwnd, Native.DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDark, 4);
            Native.DwmSetWindowAttribute(hwnd, Native.DWMWA_SYSTEMBACKDROP_TYPE, ref backdrop, 4);
        };
    }

    public static Grid Glow()
    {
        static Rectangle Spot(double x, double y, double rx, double ry, uint argb)
        {
            // The packed value is split from high byte to low byte into alpha, red, green and
            // blue, so 0x80FF0000 gives alpha 0x80 and red 0xFF.
            var c = Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
            return new Rectangle
            {
                Fill = new RadialGradientBrush
                {
                    Center = new Point(x, y),
                    GradientOrigin = new Point(x, y),
                    RadiusX = rx,
                    RadiusY = ry,
                    GradientStops =
                    {
                        new GradientStop(c, 0),
                        new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1)
                    }
                }
            };
        }

        var glow = new Grid { IsHitTestVisible = false };
        glow.Children.Add(Spot(0.95, 0.05, 0.7, 0.7, 0x484CC2FF));
        glow.Children.Add(Spot(0.05, 0.95, 0.75, 0.7, 0x44B06AFF));
        glow.Children.Add(Spot(0.9, 0.95, 0.45, 0.4, 0x30FF6AC8));
        return glow;
    }

    public static Grid Dress(Window window)
    {
        // The theme is merged first so that the glass brush keys resolve, and Apply then overrides
        // some of them at window level in light mode.
        window.Resources.MergedDictionaries.Add(Theme());
        var glow = Glow();
        Apply(window, glow);
        var root = new Grid();
        root.Children.Add(glow);
        window.Content = root;
        return root;
    }

    public static ResourceDictionary Theme() => new()
    {
        Source = new Uri("/TaskNest;component/UI/GlassTheme.xaml", UriKind.Relative)
    };

    // White surface running from the top-left corner toward (slant, 1).
    private static LinearGradientBrush Gradient(byte from, byte to, double slant)
    {
        // The brush runs from its start alpha at the top-left to its end alpha at (slant, 1). A
        // slant below 1 tilts the fade toward the bottom edge.
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(slant, 1)
        };
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(from, 0xFF, 0xFF, 0xFF), 0));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(to, 0xFF, 0xFF, 0xFF), 1));
        return brush;
    }
}
