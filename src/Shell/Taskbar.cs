/*
 * Finds the shell's taskbar windows and records, for each one, its screen rectangle, the monitor
 * it sits on and the edge it is docked to, all in physical pixels. Monitors enumerates every
 * display through Describe, which reads the monitor rectangle, work area, DPI scale and primary
 * flag. Find matches each visible tray window to an entry in that list by device name. TrayWindow
 * then locates the notification area inside the primary bar.
 */
using System.Runtime.InteropServices;
using TaskNest.Core;

namespace TaskNest.Shell;

/// <summary>A docked taskbar and the monitor it lives on. Physical pixels.</summary>
internal sealed record Taskbar(IntPtr Hwnd, bool Primary, PixelRect Bounds, MonitorInfo Monitor, BarEdge Edge)
{
    /// <summary>Per-monitor DPI scale.</summary>
    public double Scale => Monitor.Scale;

    public bool Horizontal => Bounds.Width > Bounds.Height;

    /// <summary>True when most of the bar is off the monitor (auto-hidden between peeks).</summary>
    public bool Hidden =>
        Math.Min(Bounds.Bottom, Monitor.Bounds.Bottom) - Math.Max(Bounds.Y, Monitor.Bounds.Y) < Bounds.Height / 2;
}

internal static class Taskbars
{
    /// <summary>All monitors with their span rectangle and device name.</summary>
    public static List<MonitorInfo> Monitors()
    {
        var list = new List<MonitorInfo>();
        // The callback returns true so that every monitor is visited; a monitor whose info can't
        // be read is left out.
        _ = Native.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (nint h, nint _, ref Native.RECT _, nint _) =>
        {
            var info = Describe(h);
            if (info != null) list.Add(info);
            return true;
        }, IntPtr.Zero);
        return list;
    }

    private static MonitorInfo? Describe(IntPtr handle)
    {
        var info = new Native.MONITORINFOEX { cbSize = Marshal.SizeOf<Native.MONITORINFOEX>() };
        if (!Native.GetMonitorInfo(handle, ref info)) return null;
        // The scale is the horizontal DPI divided by 96, so 144 DPI gives 1.5; a failed call or a
        // zero DPI falls back to 1.
        var scale = Native.GetDpiForMonitor(handle, 0, out var dx, out _) == 0 && dx > 0 ? dx / 96d : 1;
        // Bit 1 of dwFlags is the Win32 primary-monitor flag.
        return new MonitorInfo(info.szDevice, Rect(info.rcMonitor), Rect(info.rcWork), scale, (info.dwFlags & 1) != 0);
    }

    public static PixelRect Rect(Native.RECT r) => PixelRect.FromEdges(r.Left, r.Top, r.Right, r.Bottom);

    /// <summary>Resolves each primary and secondary tray window to its monitor and edge.</summary>
    public static List<Taskbar> Find(IReadOnlyList<MonitorInfo> monitors)
    {
        var list = new List<Taskbar>();
        if (monitors.Count == 0) return list;

        foreach (var (cls, primary) in new[] { ("Shell_TrayWnd", true), ("Shell_SecondaryTrayWnd", false) })
        {
            var after = IntPtr.Zero;
            // Passing the previous handle as the child-after argument steps through windows of
            // this class, taking at most 16 per class. after is updated before the visibility
            // check, so skipping a hidden bar still moves the search forward.
            for (var i = 0; i < 16; i++)
            {
                var h = Native.FindWindowEx(IntPtr.Zero, after, cls, null);
                if (h == IntPtr.Zero) break;
                after = h;
                if (!Native.IsWindowVisible(h) || !Native.GetWindowRect(h, out var r)) continue;

                var bounds = Rect(r);
                var mon = Native.MonitorFromWindow(h, 2 /* DEFAULTTONEAREST */);
                var described = Describe(mon);
                // If the nearest monitor can't be described, Displays.Primary picks one from the
                // given list. Otherwise the list entry with the same device name is reused, or the
                // fresh description if none matches.
                var monitor = described == null
                    ? Displays.Primary(monitors)
                    : monitors.FirstOrDefault(x => x.Device == described.Device) ?? described;
                // Only Top or Bottom is ever chosen: a bar whose centre lies above the monitor's
                // centre counts as Top.
                var edge = bounds.CenterY < monitor.Bounds.CenterY ? BarEdge.Top : BarEdge.Bottom;
                list.Add(new Taskbar(h, primary, bounds, monitor, edge));
            }
        }
        return list;
    }

    /// <summary>System tray rect, in taskbar-local coordinates (primary only).</summary>
    public static PixelRect? TrayWindow(Taskbar bar)
    {
        if (!bar.Primary) return null;
        var tray = Native.FindWindowEx(bar.Hwnd, IntPtr.Zero, "TrayNotifyWnd", null);
        if (tray == IntPtr.Zero || !Native.GetWindowRect(tray, out var r) || r.Width <= 0) return null;
        // Moves screen coordinates to the bar's origin: a tray at (1700, 1032) on a bar at (0,
        // 1032) becomes (1700, 0).
        return Rect(r).Offset(-bar.Bounds.X, -bar.Bounds.Y);
    }
}
