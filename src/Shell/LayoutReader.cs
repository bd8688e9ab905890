/*
 * A background thread repeatedly asks UI Automation for the buttons of each taskbar named by
 * Watch. It turns them into rectangles relative to the taskbar window and stores one Reading per
 * taskbar in a concurrent dictionary. Changed fires on that thread only when a new reading differs
 * from the stored one. Layout runs on the caller's thread and builds a TaskbarLayout from whatever
 * reading is stored, or an empty one before the first read lands.
 */
using System.Windows;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Windows.Automation;
using TaskNest.Core;

namespace TaskNest.Shell;

/// <summary>
/// Reads a taskbar's button layout off the UI thread, into plain data.
/// This reads only what the taskbar contains, only while something
/// watches it, and hands the main thread nothing but numbers.
/// </summary>
internal sealed class LayoutReader : IDisposable
{
    /// <summary>
    /// What the taskbar looked like at the last read, in the taskbar's window
    /// space. Tray icons are grouped into one rectangle; the start button is
    /// kept apart as well as among the buttons.
    /// </summary>
    private sealed record Reading(
        PixelRect Bounds,
        List<PixelRect> Buttons,
        PixelRect? Start,
        PixelRect? Tray,
        DateTime At);

    /// <summary>Taskbars reading right now; set often while a window is moving.</summary>
    private volatile nint[] _wanted = Array.Empty<nint>();
    /// <summary>
    /// Wait between passes: 450 ms when watched often, 4000 ms otherwise. The 3000 ms start only
    /// matters for the first Watch, which counts as quicker only when it asks for 450.
    /// </summary>
    private volatile int _intervalMs = 3000;

    /// <summary>
    /// The reader thread writes here, while Watch and Layout read or prune from other threads,
    /// hence the concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<nint, Reading> _readings = new();
    private readonly AutoResetEvent _wake = new(false);
    private readonly Thread _thread;
    private volatile bool _stop;

    /// <summary>A taskbar's reading changed.</summary>
    public event Action<nint>? Changed;

    public LayoutReader()
    {
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "TaskNest layout",
            Priority = ThreadPriority.BelowNormal,
        };
        // UI Automation calls run on this dedicated multithreaded-apartment thread rather than on
        // the WPF UI thread.
        _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();
    }

    /// <summary>Which taskbars to read, and how often to come back. Readings for others are dropped.</summary>
    public void Watch(IEnumerable<nint> taskbars, bool often)
    {
        var list = taskbars.ToArray();
        // Checked before readings are pruned, so a taskbar with no reading yet wakes the thread at
        // once instead of waiting out the interval.
        var appeared = list.Any(h => !_readings.ContainsKey(h));
        _wanted = list;
        var interval = often ? 450 : 4000;
        // Example: switching from 4000 to 450 wakes the thread so the faster pace starts now,
        // while going slower just lets the current wait run out.
        var quicker = interval < _intervalMs;
        _intervalMs = interval;

        // Dropping readings of unwatched bars means a bar watched again later counts as appeared
        // and is read straight away.
        foreach (var gone in _readings.Keys.Where(k => !list.Contains(k)).ToList())
            _readings.TryRemove(gone, out _);

        if (appeared || quicker) _wake.Set();
    }

    /// <summary>Read now rather than wait out the interval — a window was just torn off.</summary>
    public void ReadSoon() => _wake.Set();

    /// <summary>
    /// The layout consumers expect, built on this thread's data, with the
    /// taskbar's own scale and edge.
    /// </summary>
    public TaskbarLayout Layout(Taskbar bar)
    {
        var bounds = new PixelRect(0, 0, bar.Bounds.Width, bar.Bounds.Height);
        var live = Taskbars.TrayWindow(bar);

        if (!_readings.TryGetValue(bar.Hwnd, out var read))
            return new TaskbarLayout(bounds, bar.Scale, bar.Edge, System.Array.Empty<PixelRect>(), -1, live);

        // The grouping threshold is 20 pixels at scale 1, so 30 at scale 1.5.
        var (kept, start) = Shapes.Group(read.Buttons, read.Start, (int)Math.Round(20 * bar.Scale));
        // A reading with no tray icons falls back to the live tray window rectangle.
        return new TaskbarLayout(
            bounds, bar.Scale, bar.Edge, kept, start,
            read.Tray ?? live);
    }

    private void Run()
    {
        while (!_stop)
        {
            // One snapshot per pass: a Watch call mid-pass swaps the array, but this loop finishes
            // the old list.
            var wanted = _wanted;
            foreach (var hwnd in wanted)
            {
                if (_stop) break;
                try
                {
                    var read = Read(hwnd);
                    if (read is null) continue;
                    // Changed fires on the first read or on a real difference, not on every pass,
                    // and its handlers run on this reader thread.
                    var changed = !_readings.TryGetValue(hwnd, out var before) || !Same(before, read);
                    _readings[hwnd] = read;
                    // A Watch that dropped this taskbar mid-pass may have pruned it already, so its
                    // reading is taken back unannounced and it counts as appeared when watched again.
                    if (!_wanted.Contains(hwnd)) _readings.TryRemove(hwnd, out _);
                    else if (changed) Changed?.Invoke(hwnd);
                }
                catch (Exception ex) when (ex is ElementNotAvailableException
                    or InvalidOperationException
                    or COMException
                    or ArgumentException
                    or TimeoutException)
                {
                    // A window that closed mid-read.
                }
            }
            // Returns early when Watch, ReadSoon or Dispose signals the event, and several signals
            // fold into one early pass.
            _wake.WaitOne(_intervalMs);
        }
    }

    /// <summary>
    /// Position and read time are left out because buttons are stored relative to the taskbar, so
    /// moving a bar without resizing it is no change.
    /// </summary>
    private static bool Same(Reading a, Reading b)
        => a.Bounds.Width == b.Bounds.Width
           && a.Bounds.Height == b.Bounds.Height
           && a.Start == b.Start
           && a.Tray == b.Tray
           && a.Buttons.SequenceEqual(b.Buttons);

    private static readonly CacheRequest Cache = MakeCache();

    private static CacheRequest MakeCache()
    {
        // Element scope caches these three properties on each element FindAll returns, so the
        // Cached reads below make no further cross-process calls.
        var request = new CacheRequest { TreeScope = TreeScope.Element };
        request.Add(AutomationElement.BoundingRectangleProperty);
        request.Add(AutomationElement.AutomationIdProperty);
        request.Add(AutomationElement.ClassNameProperty);
        return request;
    }

    private static Reading? Read(nint hwnd)
    {
        if (!Native.IsWindow(hwnd) || !Native.GetWindowRect(hwnd, out var rect)) return null;
        var bounds = Taskbars.Rect(rect);

        AutomationElementCollection all;
        using (Cache.Activate())
        {
            all = AutomationElement.FromHandle(hwnd)
                .FindAll(TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button));
        }

        // Tray icons are merged into one rectangle; every other button is
        // kept on its own.
        var buttons = new List<PixelRect>();
        PixelRect? start = null;
        PixelRect? tray = null;
        foreach (AutomationElement element in all)
        {
            var r = element.Cached.BoundingRectangle;
            if (r.IsEmpty || r.Width < 1 || r.Height < 1) continue;
            // Screen coordinates become window coordinates: with the bar at (0, 1040), a button at
            // (48, 1044) maps to (48, 4).
            var mapped = new PixelRect(
                (int)Math.Round(r.X) - bounds.X, (int)Math.Round(r.Y) - bounds.Y,
                (int)Math.Round(r.Width), (int)Math.Round(r.Height));
            var id = element.Cached.AutomationId ?? "";
            if ((element.Cached.ClassName ?? "").StartsWith("SystemTray.", StringComparison.Ordinal)
                || id is "SystemTrayIcon" or "NotifyItemIcon")
            {
                tray = tray is { } t ? t.Union(mapped) : mapped;
                continue;
            }
            // The start button is recorded apart, yet it is still added to the button list below.
            if (id == "StartButton")
                start = mapped;
            buttons.Add(mapped);
        }

        // Frames arrive in UIA's order, which is not the layout's; sort them
        // left to right.
        return new Reading(
            bounds,
            buttons.OrderBy(b => b.X).ToList(),
            start,
            tray,
            DateTime.UtcNow);
    }

    public void Dispose()
    {
        // Setting the event after the flag lets a waiting loop wake, see the flag and exit.
        _stop = true;
        _wake.Set();
    }
}
