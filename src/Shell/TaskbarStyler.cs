/*
 * A BarPlan describes a taskbar's look as segments, an alpha, an optional accent and an inset
 * flag, and its Key string lets the styler skip plans already applied. TaskbarStyler keeps one
 * State per taskbar window, captured the first time Apply touches it, holding the ex-style and
 * accent the window had before. Apply and Keep both go through Write, which sets the layered
 * style, alpha, accent and region. Restore undoes that from the State, while RestoreBlindly works
 * without any State.
 */
using System.Runtime.InteropServices;

using TaskNest.Core;

namespace TaskNest.Shell;

/// <summary>
/// How to paint a taskbar, as a value. The key built from a plan is what the
/// styler tracks.
/// </summary>
internal sealed record BarPlan(
    IReadOnlyList<Segment> Segments,
    byte Alpha,
    Native.AccentPolicy? Accent,
    bool Inset)
{
    public static readonly BarPlan Plain = new(Array.Empty<Segment>(), 255, null, false);

    /// <summary>
    /// Inset is ignored here: a plan with no segments, full alpha and no accent restores the bar
    /// whatever its Inset.
    /// </summary>
    public bool IsPlain => Segments.Count == 0 && Alpha == 255 && Accent is null;

    /// <summary>
    /// Apply compares these keys rather than the records, so two plans with the same key count as
    /// the same paint.
    /// </summary>
    public string Key =>
        string.Join(";", Segments.Select(s => $"{s.Rect}/{s.Radius}/{s.SquareTop}/{s.SquareBottom}"))
        + $"|{Alpha}|{Accent?.AccentState}:{Accent?.GradientColor}|{Inset}";
}

/// <summary>
/// Shapes a taskbar window with a region and a layered alpha.
///
/// The layered style is added only where missing and removed on restore only
/// if it was added here; the window region is cleared before that, and the
/// original accent is put back when it was changed.
/// </summary>
internal sealed class TaskbarStyler
{
    private sealed class State
    {
        public long OriginalExStyle;
        /// <summary>
        /// True only when the window lacked the layered style before it was first seen, so Restore
        /// never strips a style the window already had.
        /// </summary>
        public bool AddedLayered;
        public Native.AccentPolicy? OriginalAccent;
        public bool ChangedAccent;
        /// <summary>
        /// Empty until the first Write, so the first non-plain plan is never skipped.
        /// </summary>
        public string Key = "";
        public BarPlan Plan = BarPlan.Plain;
    }

    private readonly Dictionary<nint, State> _bars = new();

    public IEnumerable<nint> Styled => _bars.Keys;

    /// <summary>Paint a taskbar to this plan, applying only what changed.</summary>
    public void Apply(nint hwnd, BarPlan plan)
    {
        if (plan.IsPlain)
        {
            Restore(hwnd);
            return;
        }

        if (!_bars.TryGetValue(hwnd, out var state))
        {
            var ex = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE);
            // Captured before anything is written, so these values describe the window as it was
            // before styling.
            state = new State { OriginalExStyle = ex, OriginalAccent = Native.GetAccent(hwnd) };
            _bars[hwnd] = state;
        }

        var key = plan.Key;
        // With an unchanged key nothing is written, so repeated calls for the same layout cost
        // only the string build.
        if (state.Key == key) return;
        state.Plan = plan;
        state.Key = key;
        Write(hwnd, state, regionToo: true);
    }

    /// <summary>
    /// Checks every styled bar again. A closed window's record is discarded and a bar missing its
    /// layered style or region is rewritten in full. Otherwise, when asked, only the accent is sent
    /// again.
    /// </summary>
    public void Keep(bool accentToo)
    {
        foreach (var (hwnd, state) in _bars.ToList())
        {
            if (!Native.IsWindow(hwnd)) { _bars.Remove(hwnd); continue; }
            var stripped = (Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE) & Native.WS_EX_LAYERED) == 0;
            // A region read that comes back failed or empty finds the taskbar unshaped.
            var unshaped = state.Plan.Segments.Count > 0 && Native.GetWindowRgnBox(hwnd, out _) is 0 or 1;
            if (stripped || unshaped)
            {
                Write(hwnd, state, regionToo: true);
            }
            else if (accentToo && state.Plan.Accent is { } accent)
            {
                Native.SetAccent(hwnd, accent);
            }
        }
    }

    private static void Write(nint hwnd, State state, bool regionToo)
    {
        var plan = state.Plan;
        var ex = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE);
        // The layered style must be present before SetLayeredWindowAttributes has any effect.
        if ((ex & Native.WS_EX_LAYERED) == 0)
        {
            Native.SetWindowLongPtr(hwnd, Native.GWL_EXSTYLE, (nint)(ex | Native.WS_EX_LAYERED));
            state.AddedLayered |= (state.OriginalExStyle & Native.WS_EX_LAYERED) == 0;
        }

        Native.SetLayeredWindowAttributes(hwnd, 0, plan.Alpha, Native.LWA_ALPHA);

        if (plan.Accent is { } accent)
        {
            Native.SetAccent(hwnd, accent);
            state.ChangedAccent = true;
        }
        else if (state.ChangedAccent)
        {
            // A plan that drops its accent puts the captured one back, or a default policy when
            // none was captured.
            Native.SetAccent(hwnd, state.OriginalAccent ?? default);
            state.ChangedAccent = false;
        }

        // A plan with alpha below 255 but no segments passes a null region, which clears any shape
        // the window had.
        if (regionToo)
            Native.SetWindowRgn(hwnd, BuildRegion(plan), redraw: true);
    }

    /// <summary>
    /// Union of rounded rects: all rounded where the segment owns its ends,
    /// square on the edge where it borders another.
    /// </summary>
    public static nint BuildRegion(BarPlan plan)
    {
        if (plan.Segments.Count == 0) return IntPtr.Zero;
        var combined = Native.CreateRectRgn(0, 0, 0, 0);
        foreach (var seg in plan.Segments)
        {
            var r = seg.Rect;
            // Example: a segment spanning X 10 to 110 and Y 0 to 48 with radius 8 and Inset,
            // neither side square, becomes 11 to 109 by 1 to 47 with radius 7.
            var inset = plan.Inset ? 1 : 0;
            var radius = Math.Max(0, seg.Radius - inset);
            var left = r.X + inset;
            var top = r.Y + (seg.SquareTop ? 0 : inset);
            var right = r.Right - inset;
            var bottom = r.Bottom - (seg.SquareBottom ? 0 : inset);
            // Segments left under 2 pixels across after the inset add nothing to the region.
            if (right - left < 2 || bottom - top < 2) continue;

            // CreateRoundRectRgn leaves out its right and bottom edges, hence the +1, and its
            // ellipse size is a diameter, twice the radius.
            var rounded = Native.CreateRoundRectRgn(left, top, right + 1, bottom + 1, radius * 2, radius * 2);
            if (seg.SquareTop || seg.SquareBottom)
            {
                // ORing a plain rectangle over the top or bottom half squares the two corners on
                // that side, while the other side keeps its rounding; square on both sides covers
                // the whole segment. The rectangle reaches the same right and bottom pixels as the
                // rounded region above.
                var mid = (top + bottom) / 2;
                var half = Native.CreateRectRgn(left, seg.SquareTop ? top : mid, right + 1, seg.SquareBottom ? bottom + 1 : mid);
                Native.CombineRgn(rounded, rounded, half, Native.RGN_OR);
                Native.DeleteObject(half);
            }
            Native.CombineRgn(combined, combined, rounded, Native.RGN_OR);
            Native.DeleteObject(rounded);
        }
        return combined;
    }

    public void Restore(nint hwnd)
    {
        // The record is removed first, so even a closed window leaves no state behind.
        if (!_bars.Remove(hwnd, out var state)) return;
        if (!Native.IsWindow(hwnd)) return;
        Native.SetWindowRgn(hwnd, IntPtr.Zero, redraw: true);
        Native.SetLayeredWindowAttributes(hwnd, 0, 255, Native.LWA_ALPHA);
        if (state.ChangedAccent)
            Native.SetAccent(hwnd, state.OriginalAccent ?? default);
        if (state.AddedLayered)
        {
            var ex = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE);
            Native.SetWindowLongPtr(hwnd, Native.GWL_EXSTYLE, (nint)(ex & ~Native.WS_EX_LAYERED));
        }
    }

    public void RestoreAll()
    {
        // Keys are copied because Restore removes entries during the loop.
        foreach (var hwnd in _bars.Keys.ToList()) Restore(hwnd);
    }

    /// <summary>Drop records without touching windows: the taskbar a rebuild replaced is already gone.</summary>
    public void Forget() => _bars.Clear();

    /// <summary>
    /// Clear every taskbar's marks without this instance's records: the
    /// previous instance died without restoring, and its states died with it.
    /// </summary>
    public static void RestoreBlindly()
    {
        // Both taskbar classes are walked, at most 16 windows each, and passing the previous hit
        // to FindWindowEx continues the search after it.
        foreach (var cls in new[] { "Shell_TrayWnd", "Shell_SecondaryTrayWnd" })
        {
            var child = IntPtr.Zero;
            for (var i = 0; i < 16; i++)
            {
                child = Native.FindWindowEx(IntPtr.Zero, child, cls, null);
                if (child == IntPtr.Zero) break;
                Native.SetWindowRgn(child, IntPtr.Zero, redraw: true);
                var ex = Native.GetWindowLongPtr(child, Native.GWL_EXSTYLE);
                // Alpha is reset only where the layered style is present, and that style is then
                // removed outright.
                if ((ex & Native.WS_EX_LAYERED) != 0)
                {
                    Native.SetLayeredWindowAttributes(child, 0, 255, Native.LWA_ALPHA);
                    Native.SetWindowLongPtr(child, Native.GWL_EXSTYLE, (nint)(ex & ~Native.WS_EX_LAYERED));
                }
                // With no saved original, every bar found gets the default accent policy.
                Native.SetAccent(child, default);
            }
        }
    }
}
