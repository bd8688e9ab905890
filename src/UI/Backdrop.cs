/*
 * Paints a translucent filled shape, with an optional blurred shadow, behind a set of taskbar
 * segments in a borderless, click-through window that stays directly below the taskbar in z-order.
 * Draw turns segment pixel rectangles into a window rectangle padded for the shadow, then rebuilds
 * the vector content only when its cache key changes. Follow moves the window when the taskbar
 * moves, without rebuilding, and KeepBehind restores the z-order. Clear empties the canvas, hides
 * the window and resets the key so the next Draw always rebuilds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using TaskNest.Core;
using TaskNest.Shell;
using Path = System.Windows.Shapes.Path;

namespace TaskNest.UI;

/// <summary>
/// Transparent, click-through window that paints a filled shape with an optional
/// shadow around taskbar segments, kept directly behind the taskbar in z-order.
/// </summary>
internal sealed class Backdrop : Window
{
    /// <summary>
    /// The shadow padding is added on every side of the shape. It is in DIPs and is converted to
    /// pixels with the window's DPI, so 22 DIP becomes 33 px at 150%.
    /// </summary>
    private const double ShadowRoomDip = 22, ShadowBlurDip = 16;
    private readonly Canvas _canvas = new();
    private IntPtr _hwnd;
    private IntPtr _taskbar;
    private PixelRect _taskbarBounds;
    private PixelRect _window;
    /// <summary>
    /// Cache of every input to the last build. An empty value means the next Draw must place and
    /// rebuild even when its inputs are unchanged.
    /// </summary>
    private string _key = "";

    public Backdrop()
    {
        Title = "TaskNest backdrop";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        Focusable = false;
        IsHitTestVisible = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = Top = -32000;
        Width = Height = 1;
        UseLayoutRounding = false;
        Content = _canvas;
        // The handle exists only after this event. Tool-window keeps it out of the task switcher,
        // no-activate keeps focus elsewhere, and transparent plus layered let mouse input pass
        // through to what lies beneath.
        SourceInitialized += (_, _) =>
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            var style = Native.GetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE);
            Native.SetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE,
                (nint)(style | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE
                         | Native.WS_EX_TRANSPARENT | Native.WS_EX_LAYERED));
        };
    }

    public void Draw(IntPtr taskbar, PixelRect taskbarBounds, IReadOnlyList<Segment> segments,
        Color? fill, double opacity, double shadow)
    {
        // With no segments, or with neither a fill nor a shadow to paint, the window is hidden
        // instead of drawn.
        if (segments.Count == 0 || (fill == null && shadow <= 0)) { Clear(); return; }
        // Showing the window first creates the handle, so the DPI query below has a real window to
        // read.
        if (!IsVisible) Show();
        double scaleDip;
        var dpi = Native.GetDpiForWindow(_hwnd);
        // A result of 0 falls back to 1, which is 96 DPI or 100%.
        scaleDip = dpi > 0 ? dpi / 96d : 1;

        var shape = Shapes.Bounds(segments);
        var room = (int)Math.Ceiling(ShadowRoomDip * scaleDip);
        // The shape bounds are relative to the taskbar, so they are shifted to screen coordinates
        // and grown by room on each side. For example, a taskbar at (0,1032), a shape at (100,4)
        // sized 300x40 and room 22 give (78,1010,344,84).
        var window = new PixelRect(taskbarBounds.X + shape.X - room, taskbarBounds.Y + shape.Y - room,
            shape.Width + room * 2, shape.Height + room * 2);
        var key = $"{taskbar}|{window}|{string.Join(";", segments)}|{fill}|{opacity:F2}|{shadow:F2}|{scaleDip}";
        // These are stored even when nothing is rebuilt, so that Follow and KeepBehind use the
        // latest taskbar.
        _taskbar = taskbar;
        _taskbarBounds = taskbarBounds;
        if (key != _key)
        {
            _key = key;
            _window = window;
            Place();
            // Place may have landed on a monitor with a different DPI. The fresh
            // value must drive the vector size.
            var fresh = Native.GetDpiForWindow(_hwnd);
            scaleDip = fresh > 0 ? fresh / 96d : scaleDip;
            // The WPF size is in DIPs, so the pixel size is divided by the scale: 344 px at 1.5
            // becomes about 229.3 DIP. It must be set before Build, because the shadow clip reads
            // Width and Height.
            Width = window.Width / scaleDip;
            Height = window.Height / scaleDip;
            Build(segments, shape, room, scaleDip, fill, opacity, shadow);
        }
        else
        {
            KeepBehind();
        }
    }

    /// <summary>
    /// Moves the window by the taskbar's movement and keeps the built geometry. The key is cleared
    /// so the next Draw does not treat the moved state as matching its cache.
    /// </summary>
    public void Follow(PixelRect taskbarBounds)
    {
        if (!IsVisible || _hwnd == IntPtr.Zero) return;
        var dx = taskbarBounds.X - _taskbarBounds.X;
        var dy = taskbarBounds.Y - _taskbarBounds.Y;
        if (dx == 0 && dy == 0) return;
        _taskbarBounds = taskbarBounds;
        _window = _window.Offset(dx, dy);
        _key = "";
        Place();
    }

    private void Place()
    {
        // Passing the taskbar as the insert-after window places the backdrop directly below it in
        // z-order, and the show flag applies in the same call. The position and size are in
        // physical pixels.
        Native.SetWindowPos(_hwnd, _taskbar, _window.X, _window.Y, _window.Width, _window.Height,
            Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);
    }

    public void KeepBehind()
    {
        // Sits directly below the taskbar in z-order.
        if (_hwnd == IntPtr.Zero || _taskbar == IntPtr.Zero || !IsVisible) return;
        Native.SetWindowPos(_hwnd, _taskbar, 0, 0, 0, 0,
            Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }

    public void Clear()
    {
        _key = "";
        _canvas.Children.Clear();
        if (IsVisible) Hide();
    }

    private void Build(IReadOnlyList<Segment> segments, PixelRect shape, int room, double scale,
        Color? fill, double opacity, double shadow)
    {
        // Segment rectangles become window-local DIPs: subtract the shape origin, add the room,
        // then divide by the scale. For example, a segment at x 100 with shape x 100, room 33 and
        // scale 1.5 lands at 22 DIP.
        _canvas.Children.Clear();
        // Nonzero merges overlapping segments into one filled area. The frozen group is shared by
        // the shadow path and the fill path.
        var union = new GeometryGroup { FillRule = FillRule.Nonzero };
        foreach (var seg in segments)
        {
            var x = (seg.Rect.X - shape.X + room) / scale;
            var y = (seg.Rect.Y - shape.Y + room) / scale;
            union.Children.Add(Rounded(new Rect(x, y, seg.Rect.Width / scale, seg.Rect.Height / scale),
                seg.Radius / scale, seg.SquareTop, seg.SquareBottom));
        }
        union.Freeze();

        if (shadow > 0)
        {
            // The full window rectangle minus the shape, so the blur shows only outside the fill
            // and never darkens it through translucency.
            var clip = new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(0, 0, Width, Height)), union);
            clip.Freeze();
            // Shadow alpha is the clamped strength times 255, so 0.4 gives 102. The blur is 16 DIP
            // and the shadow is shifted down by 2 DIP.
            var blurred = new Path
            {
                Data = union,
                Fill = new SolidColorBrush(Color.FromArgb(
                    (byte)Math.Round(255 * Math.Clamp(shadow, 0, 1)), 0, 0, 0)),
                Effect = new System.Windows.Media.Effects.BlurEffect
                {
                    Radius = ShadowBlurDip,
                    KernelType = System.Windows.Media.Effects.KernelType.Gaussian,
                    RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality
                },
                RenderTransform = new TranslateTransform(0, 2)
            };
            // Clip the spill to the area outside the fill (punch the shape out).
            _canvas.Children.Add(new Grid { Width = Width, Height = Height, Clip = clip, Children = { blurred } });
        }

        // Added after the shadow so the fill draws on top. Its alpha comes from opacity, and the
        // alpha of the fill colour itself is ignored.
        if (fill is { } c)
        {
            _canvas.Children.Add(new Path
            {
                Data = union,
                Fill = new SolidColorBrush(Color.FromArgb(
                    (byte)Math.Round(255 * Math.Clamp(opacity, 0, 1)), c.R, c.G, c.B))
            });
        }
    }

    private static Geometry Rounded(Rect r, double radius, bool squareTop, bool squareBottom)
    {
        // The radius is capped at half the shorter side, so a 40x30 rectangle with radius 20 uses
        // 15.
        radius = Math.Max(0, Math.Min(radius, Math.Min(r.Width, r.Height) / 2));
        if (!squareTop && !squareBottom)
            return new RectangleGeometry(r, radius, radius);
        // A square top zeroes both top corners, and a square bottom zeroes both bottom corners.
        // The figure is traced clockwise and closed, and an arc is added only where a corner keeps
        // its radius.
        var t = squareTop ? 0 : radius;
        var b = squareBottom ? 0 : radius;
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(r.Left + t, r.Top), true, true);
            ctx.LineTo(new Point(r.Right - t, r.Top), true, false);
            if (t > 0) ctx.ArcTo(new Point(r.Right, r.Top + t), new Size(t, t), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new Point(r.Right, r.Bottom - b), true, false);
            if (b > 0) ctx.ArcTo(new Point(r.Right - b, r.Bottom), new Size(b, b), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new Point(r.Left + b, r.Bottom), true, false);
            if (b > 0) ctx.ArcTo(new Point(r.Left, r.Bottom - b), new Size(b, b), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new Point(r.Left, r.Top + t), true, false);
            if (t > 0) ctx.ArcTo(new Point(r.Left + t, r.Top), new Size(t, t), 0, false, SweepDirection.Clockwise, true, false);
        }
        g.Freeze();
        return g;
    }
}
