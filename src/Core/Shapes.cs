/*
 * Turns a look and a taskbar layout into the rounded rectangles to draw. Compute scales margins
 * and radii by the display scale and clamps them so a usable bar remains. It then splits the bar
 * by shape: one rectangle for Floating and Pill, pieces on either side of the tray notch for
 * Island, and merged runs around button groups and the tray for Dock and Edge. Group builds the
 * groups and main index that a layout carries, Merge joins nearby runs, and Bounds unions whatever
 * Compute returned.
 */
namespace TaskNest.Core;

/// <summary>
/// One rectangle of the bar, together with how its corners are rounded.
/// An edge bar keeps the corners square on the side that meets the monitor's
/// edge.
/// </summary>
public readonly record struct Segment(
    PixelRect Rect,
    int Radius,
    bool SquareTop,
    bool SquareBottom);

/// <summary>
/// What the bar looks like as shapes, worked out from the monitor and that is
/// all.
///
/// This is its own file rather than two more methods on the taskbar because it
/// is the one part of the app that is a decision rather than something that can
/// fail: the same shape has to come out whatever Windows has been doing, which
/// is what makes it testable at all.
/// </summary>
public static class Shapes
{
    /// <summary>
    /// The outline, working entirely from the monitor.
    ///
    /// The Island cuts a notch before the system tray, so its gap is taken off
    /// the tray's position on the monitor.
    /// </summary>
    public static IReadOnlyList<Segment> Compute(BarLook look, TaskbarLayout layout)
    {
        PixelRect bar = layout.Size;
        // Windows, or a bar narrower than 50 or shorter than 8 pixels, yields an empty list.
        if (look.Shape == BarShape.Windows || bar.Width < 50 || bar.Height < 8)
        {
            return Array.Empty<Segment>();
        }

        // A zero or negative scale counts as 1, and Px rounds, so at 1.5 a 10-dip margin becomes
        // 15 pixels.
        double s = layout.Scale <= 0 ? 1 : layout.Scale;
        int Px(int dip) => (int)Math.Round(dip * s);

        // Only bottom and top are told apart: every edge that is not Bottom is handled like the
        // top one.
        bool onBottom = layout.Edge == BarEdge.Bottom;
        int left = Px(look.MarginLeft);
        int right = Px(look.MarginRight);
        int top = Px(look.MarginTop);
        int bottom = Px(look.MarginBottom);

        // An edge bar sits against one edge of the monitor: no margin there,
        // whichever edge that is.
        if (look.Shape == BarShape.Edge)
        {
            if (onBottom) bottom = 0; else top = 0;
        }

        // Each vertical margin is capped at a quarter of the bar's height, so at least half the
        // height remains; a 48-pixel bar allows at most 12 above and 12 below.
        int lift = bar.Height / 4;
        top = Math.Clamp(top, 0, lift);
        bottom = Math.Clamp(bottom, 0, lift);

        int barTop = top;
        int height = bar.Height - top - bottom;
        // Pill always rounds fully; other shapes use their radius but never more than half the
        // height, so a 40-pixel-high bar caps a radius of 30 at 20.
        int radius = look.Shape == BarShape.Pill ? height / 2 : Math.Min(Px(look.CornerRadius), height / 2);
        bool squareTop = look.Shape == BarShape.Edge && !onBottom;
        bool squareBottom = look.Shape == BarShape.Edge && onBottom;

        // Side margins never take more than a third of the bar each, so the
        // middle cannot disappear.
        int l = Math.Min(left, bar.Width / 3);
        // r is a right-hand coordinate, not a margin: on a 1920-pixel bar a 700 margin is capped
        // at 640, so r is 1280.
        int r = bar.Width - Math.Min(right, bar.Width / 3);

        // Every segment shares the same top, height, radius and square-corner flags; only the left
        // and right edges differ.
        Segment Whole(int pl, int pr) => new(PixelRect.FromEdges(pl, barTop, pr, barTop + height), radius, squareTop, squareBottom);

        switch (look.Shape)
        {
            case BarShape.Floating:
            case BarShape.Pill:
                return [Whole(l, r)];

            case BarShape.Island:
            {
                // The notch is taken off the tray's own position rather than
                // measured from the buttons, because the tray does not move.
                // The notch belongs to it.
                if (layout.Tray is not PixelRect trayRect || trayRect.Width <= 0)
                {
                    // No tray, or not found this tick.
                    return [Whole(l, r)];
                }

                // The cave starts a seam before the tray but at least 80 scaled pixels past l and
                // 40 before r; at scale 1 with l 0, r 1920 and the tray at 1700, it starts at 1696
                // and the main piece ends at 1688.
                int notchGap = Px(8);
                int seam = Px(4);
                int caveL = Math.Clamp(trayRect.X - seam, l + Px(80), r - Px(40));
                int caveR = r;

                var pieces = new List<Segment>
                {
                    Whole(l, caveL - notchGap),
                };
                // With the tray hidden, only the piece left of the notch is drawn, and the bar
                // ends at the notch gap.
                if (look.ShowTray)
                {
                    pieces.Add(Whole(caveL, caveR));
                }
                return pieces;
            }

            case BarShape.Dock:
            case BarShape.Edge:
            {
                // Without groupable buttons the dock falls back to the whole
                // bar.
                if (!layout.HasGroups)
                {
                    return [Whole(l, r)];
                }

                // The padding widens each group on both sides, and the result is clipped to the
                // side margins.
                int pad = Px(look.DockPadding);

                var drawn = new List<(int Left, int Right)>();
                for (int i = 0; i < layout.Groups.Count; i++)
                {
                    // Groups other than the main one are only drawn when the
                    // widgets are shown.
                    if (i != layout.MainGroup && !look.ShowWidgets)
                    {
                        continue;
                    }
                    PixelRect g = layout.Groups[i];
                    drawn.Add((Math.Max(l, g.X - pad), Math.Min(r, g.Right + pad)));
                }

                // The tray joins the dock as a run of its own when it is shown.
                if (look.ShowTray && layout.Tray is PixelRect tray && tray.Width > 0)
                {
                    // The tray always gets a fixed 4 scaled pixels either side, whatever
                    // DockPadding says.
                    drawn.Add((Math.Max(l, tray.X - Px(4)), Math.Min(r, tray.Right + Px(4))));
                }

                // Runs within 6 scaled pixels join, and runs 4 pixels wide or less are dropped;
                // (100, 300) and (304, 500) become one run, (100, 500).
                return Merge(drawn, Px(6))
                    .Where(p => p.Right - p.Left > 4)
                    .Select(p => Whole(p.Left, p.Right))
                    .ToList();
            }

            default:
                return [Whole(l, r)];
        }
    }

    /// <summary>
    /// Joins buttons that nearly touch into one run, so a connected dock
    /// reads as a strip of related items rather than separate widgets.
    /// Touching is not required: pinned apps and running apps are apart.
    /// </summary>
    private static List<(int Left, int Right)> Merge(List<(int Left, int Right)> pieces, int closeEnough)
    {
        // After sorting, each piece only needs comparing with the last run; Math.Max keeps a run
        // from shrinking when a piece lies wholly inside it.
        var sorted = pieces.OrderBy(p => p.Left).ToList();
        var merged = new List<(int Left, int Right)>();
        foreach (var piece in sorted)
        {
            if (merged.Count > 0 && piece.Left <= merged[^1].Right + closeEnough)
            {
                merged[^1] = (merged[^1].Left, Math.Max(merged[^1].Right, piece.Right));
            }
            else
            {
                merged.Add(piece);
            }
        }
        return merged;
    }

    /// <summary>
    /// Joins the buttons into runs that belong together, so a dock is a
    /// strip of related items rather than one widget per item.
    ///
    /// It is given the button rectangles and the start button, and also
    /// picks the run that holds the start button as the main one.
    ///
    /// Returned as plain rectangles rather than <c>Segment</c>s because the
    /// result is sorted out by the caller.
    /// </summary>
    public static (List<PixelRect> Groups, int Main) Group(
        IEnumerable<PixelRect> buttons, PixelRect? start, int gap)
    {
        List<PixelRect> groups = [];
        // Empty rectangles are skipped and buttons are taken from left to right; a button joins
        // the previous run when its distance from that run's right edge is at most gap, and an
        // overlap gives a negative distance, so it joins too.
        foreach (PixelRect b in
            from b in buttons where !b.IsEmpty orderby b.X select b)
        {
            if (groups.Count > 0 && b.X - groups[^1].Right <= gap)
            {
                groups[^1] = groups[^1].Union(b);
            }
            else
            {
                groups.Add(b);
            }
        }

        // The run with the start button in it. Without one, the widest run
        // is the next best guess.
        int main = -1;
        if (start is PixelRect s)
        {
            // A start button belongs to a run if it overlaps it or its centre falls within the
            // run's horizontal span.
            main = groups.FindIndex(g => g.Intersects(s) || (s.CenterX >= g.X && s.CenterX < g.Right));
        }
        if (main < 0 && groups.Count > 0)
        {
            // Tuples compare the index second, so a tie on width goes to the later run; with no
            // buttons, main stays -1.
            main = groups.Select((g, i) => (g.Width, i)).Max().i;
        }

        return (groups, main);
    }

    /// <summary>Where all the pieces are together, for aiming at them.</summary>
    public static PixelRect Bounds(IReadOnlyList<Segment> pieces) =>
        pieces.Aggregate(default(PixelRect), (all, p) => all.Union(p.Rect));
}
