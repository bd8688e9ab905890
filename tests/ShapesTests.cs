/*
 * Tests Shapes.Compute, which turns a BarLook and a TaskbarLayout into rounded segments to draw,
 * and Shapes.Group, which joins button rects into runs. Bar is a 1920x48 bottom bar with groups at
 * 100..300 and 600..700 and a tray at 1700..1920.
 */
using TaskNest.Core;

namespace TaskNest.Tests;

public class ShapesTests
{
    private static readonly TaskbarLayout Bar = new(new PixelRect(0, 0, 1920, 48), 1, BarEdge.Bottom,
        [new PixelRect(100, 0, 200, 48), new PixelRect(600, 0, 100, 48)], 0, new PixelRect(1700, 0, 220, 48));

    private static BarLook Look(BarShape shape)
    {
        var look = BarLook.Preset(shape);
        // Zeroing the side margins lets expected run edges be read straight from the layout.
        look.MarginLeft = look.MarginRight = 0;
        return look;
    }

    private static (int Left, int Right)[] Runs(IReadOnlyList<Segment> segments)
        => segments.Select(s => (s.Rect.X, s.Rect.Right)).ToArray();

    [Fact]
    public void FloatingIsOneRoundedBarInsideItsMargins()
    {
        var segment = Assert.Single(Shapes.Compute(BarLook.Preset(BarShape.Floating), Bar));
        // Floating's margins inset the bar to x 8..1912 and y 6..42, with a radius of 12.
        Assert.Equal(new PixelRect(8, 6, 1904, 36), segment.Rect);
        Assert.Equal(12, segment.Radius);
    }

    [Fact]
    public void WindowsAndTinyBarsGiveNoSegments()
    {
        Assert.Empty(Shapes.Compute(new BarLook { Shape = BarShape.Windows }, Bar));
        // A bar only 40 pixels wide is too small to give any segment.
        Assert.Empty(Shapes.Compute(BarLook.Preset(BarShape.Floating), TaskbarLayout.Plain(40, 48, 1)));
    }

    [Fact]
    public void MarginsAreClampedSoABarRemains()
    {
        var look = BarLook.Preset(BarShape.Pill);
        look.MarginLeft = look.MarginRight = 1000;
        look.MarginTop = look.MarginBottom = 16;
        var segment = Assert.Single(Shapes.Compute(look, Bar));
        // A third of the width each side, a quarter of the height top and bottom, and a pill is fully round.
        Assert.Equal(new PixelRect(640, 12, 640, 24), segment.Rect);
        Assert.Equal(12, segment.Radius);
    }

    [Fact]
    public void IslandCutsANotchBeforeTheTrayAndDropsTheTrayPieceWhenHidden()
    {
        var look = Look(BarShape.Island);
        // The main piece ends at 1688, 12 before the tray at 1700, and the tray piece starts at
        // 1696.
        Assert.Equal([(0, 1688), (1696, 1920)], Runs(Shapes.Compute(look, Bar)));
        look.ShowTray = false;
        Assert.Equal([(0, 1688)], Runs(Shapes.Compute(look, Bar)));
    }

    [Fact]
    public void DockDrawsPaddedRunsForTheGroupsAndTheTray()
    {
        var look = Look(BarShape.Dock);
        // Each group gains 6 pixels per side, so 100..300 becomes 94..306 and 600..700 becomes
        // 594..706. The tray piece again starts at 1696.
        Assert.Equal([(94, 306), (594, 706), (1696, 1920)], Runs(Shapes.Compute(look, Bar)));
        look.ShowWidgets = false;
        look.ShowTray = false;
        // With widgets and tray both off, only the first group run remains.
        Assert.Equal([(94, 306)], Runs(Shapes.Compute(look, Bar)));
        // Without groups the dock is the whole bar.
        Assert.Equal([(0, 1920)], Runs(Shapes.Compute(look, TaskbarLayout.Plain(1920, 48, 1))));
    }

    [Fact]
    public void EdgeSitsOnTheScreenEdgeWithSquareCornersThere()
    {
        var bottom = Shapes.Compute(Look(BarShape.Edge), Bar);
        // Edge squares only the corners on the screen edge: bottom for a bottom bar, top for a top
        // bar.
        Assert.All(bottom, s => Assert.True(s.SquareBottom && !s.SquareTop && s.Rect.Bottom == 48));
        var top = Shapes.Compute(Look(BarShape.Edge), Bar with { Edge = BarEdge.Top });
        Assert.All(top, s => Assert.True(s.SquareTop && !s.SquareBottom && s.Rect.Y == 0));
    }

    [Fact]
    public void GroupJoinsNearbyButtonsAndPicksTheRunWithStart()
    {
        // Rects 0..40 and 50..90 are 10 apart, within the gap of 20, so they merge into 0..90.
        // 500..540 stays alone and matches the start rect, so main is 1.
        var (groups, main) = Shapes.Group(
            [new PixelRect(0, 0, 40, 48), new PixelRect(50, 0, 40, 48), new PixelRect(500, 0, 40, 48)],
            new PixelRect(500, 0, 40, 48), gap: 20);
        Assert.Equal([new PixelRect(0, 0, 90, 48), new PixelRect(500, 0, 40, 48)], groups);
        Assert.Equal(1, main);
    }
}
