/*
 * Describes a taskbar's pixel size, scale, docked edge, button groups and tray, which
 * Shapes.Compute reads to lay out the outline.
 */
namespace TaskNest.Core;

/// <summary>
/// Where the taskbar is and what is on it.
/// </summary>
public sealed record TaskbarLayout(
    PixelRect Size,
    double Scale,
    BarEdge Edge,
    IReadOnlyList<PixelRect> Groups,
    int MainGroup,
    PixelRect? Tray)
{
    /// <summary>
    /// A bar of the given size with no button groups and no tray, for when
    /// nothing more is known about it.
    /// </summary>
    public static TaskbarLayout Plain(int width, int height, double scale, BarEdge edge = BarEdge.Bottom)
        => new(new PixelRect(0, 0, width, height), scale, edge, Array.Empty<PixelRect>(), -1, null);

    /// <summary>
    /// A MainGroup of -1, as Plain sets, or one out of range counts as no groups.
    /// </summary>
    public bool HasGroups => Groups.Count > 0 && MainGroup >= 0 && MainGroup < Groups.Count;
}
