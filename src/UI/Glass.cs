/*
 * Gives a window a frosted look with DWM calls and draws soft glows and a light rim over it. Body,
 * Edge and AddLayers drop back to plain system brushes, or draw nothing extra, in high-contrast
 * mode.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using TaskNest.Shell;

namespace TaskNest.UI;

internal static class Glass
{
    public static bool Enabled => !SystemTheme.HighContrast;

    /// <summary>
    /// Needs the window's handle to exist already, so it should be called once the source is
    /// initialized. Making the composition background transparent and passing margins of -1 extend
    /// the frame over the whole client area. This lets the blur show through, and it always
    /// happens. The acrylic accent is applied only when Enabled.
    /// </summary>
    public static void Prepare(Window window, bool dark)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (HwndSource.FromHwnd(hwnd) is { } source)
            source.CompositionTarget.BackgroundColor = Colors.Transparent;
        var margins = new Native.MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
        Native.DwmExtendFrameIntoClientArea(hwnd, ref margins);
        var noTransitions = 1;
        var round = Native.DWMWCP_ROUND;
        // The size argument 4 is the byte size of the int that is passed by reference.
        Native.DwmSetWindowAttribute(hwnd, Native.DWMWA_TRANSITIONS_FORCEDISABLED, ref noTransitions, 4);
        Native.DwmSetWindowAttribute(hwnd, Native.DWMWA_WINDOW_CORNER_PREFERENCE, ref round, 4);
        if (!Enabled) return;

        // AABBGGRR.
        var tint = dark ? 0x482A1E1C : unchecked((int)0xA8FFF6F2);
        var accent = new Native.AccentPolicy
        {
            AccentState = Native.ACCENT_ENABLE_ACRYLICBLURBEHIND,
            AccentFlags = 0,
            GradientColor = tint
        };
        // The accent struct is copied into unmanaged memory that the composition data points at.
        // The memory is freed in finally, after the call returns, whether or not the call
        // succeeds.
        var size = Marshal.SizeOf(accent);
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(accent, buffer, false);
            var data = new Native.WindowCompositionAttributeData
            {
                Attribute = Native.WCA_ACCENT_POLICY,
                Data = buffer,
                SizeOfData = size
            };
            Native.SetWindowCompositionAttribute(hwnd, ref data);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    public static Brush Body(bool dark)
    {
        if (!Enabled) return SystemColors.WindowBrush;
        // An angle of 90 runs the gradient from top to bottom, fading the white toward the lower
        // edge.
        return new LinearGradientBrush(
            dark ? System.Windows.Media.Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF)
                 : System.Windows.Media.Color.FromArgb(0x88, 0xFF, 0xFF, 0xFF),
            dark ? System.Windows.Media.Color.FromArgb(0x0A, 0xFF, 0xFF, 0xFF)
                 : System.Windows.Media.Color.FromArgb(0x3C, 0xFF, 0xFF, 0xFF),
            90);
    }

    public static Brush Edge(bool dark) => new SolidColorBrush(dark
        ? System.Windows.Media.Color.FromArgb(0x55, 0x00, 0x00, 0x00)
        : System.Windows.Media.Color.FromArgb(0x38, 0x3A, 0x4A, 0x80));

    // Soft coloured glows near the edges and a light rim, drawn over the acrylic.
    public static void AddLayers(Grid root, bool dark, double corner)
    {
        if (!Enabled) return;
        static Brush Radial(double cx, double cy, double rx, double ry, System.Windows.Media.Color color)
        {
            // Fades to the same colour at zero alpha rather than to transparent black, which
            // avoids a grey fringe at the edge of the glow.
            var brush = new RadialGradientBrush
            {
                Center = new Point(cx, cy),
                GradientOrigin = new Point(cx, cy),
                RadiusX = rx,
                RadiusY = ry
            };
            brush.GradientStops.Add(new GradientStop(color, 0));
            brush.GradientStops.Add(new GradientStop(
                System.Windows.Media.Color.FromArgb(0, color.R, color.G, color.B), 1));
            return brush;
        }

        var top = dark ? (byte)70 : (byte)180;
        root.Children.Insert(0, Layer(Radial(0.95, 1.0, 0.9, 0.7,
            System.Windows.Media.Color.FromArgb(dark ? (byte)56 : (byte)48, 76, 194, 255)), corner: corner));
        root.Children.Insert(0, Layer(Radial(0.0, 0.85, 0.8, 0.6,
            System.Windows.Media.Color.FromArgb(dark ? (byte)48 : (byte)38, 176, 106, 255)), corner: corner));
        root.Children.Insert(0, Layer(Radial(0.18, 0.0, 0.85, 0.3,
            System.Windows.Media.Color.FromArgb(top, 255, 255, 255)), corner: corner));

        var rim = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1)
        };
        rim.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(0xF0, 0xFF, 0xFF, 0xFF), 0));
        rim.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF), 0.30));
        rim.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(0x10, 0xFF, 0xFF, 0xFF), 0.65));
        rim.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(0xA8, 0xFF, 0xFF, 0xFF), 1));
        root.Children.Add(Layer(null, rim, 1.5, corner: corner));
    }

    /// <summary>
    /// Layers ignore hit testing, so clicks reach the content. The radius is the window corner
    /// minus the inset minus one, floored at 0: corner 8 with no inset gives 7.
    /// </summary>
    private static Border Layer(Brush? background, Brush? border = null, double thickness = 0,
        double inset = 0, double corner = 0) => new()
        {
            IsHitTestVisible = false,
            Margin = new Thickness(inset),
            // Concentric: the radius shrinks by the inset plus one pixel to follow
            // the window corner.
            CornerRadius = new CornerRadius(Math.Max(0, corner - 1 - inset)),
            Background = background,
            BorderBrush = border,
            BorderThickness = new Thickness(thickness)
        };
}
