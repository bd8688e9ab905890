/*
 * Defines integer pixel rectangles on the virtual desktop and a record describing one display.
 */
using System.Text.Json.Serialization;

namespace TaskNest.Core;

/// <summary>A rectangle in device pixels of the whole virtual desktop.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    [JsonIgnore] public int Right => X + Width;
    [JsonIgnore] public int Bottom => Y + Height;
    /// <summary>
    /// Integer division rounds down, so X 0 with Width 5 gives a CenterX of 2.
    /// </summary>
    [JsonIgnore] public int CenterX => X + Width / 2;
    [JsonIgnore] public int CenterY => Y + Height / 2;
    [JsonIgnore] public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>Half-open on the right and bottom, so neighbouring rects never both own an edge pixel.</summary>
    public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;

    public bool Intersects(PixelRect other) =>
        X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;

    public PixelRect Offset(int dx, int dy) => this with { X = X + dx, Y = Y + dy };

    /// <summary>Smallest rectangle holding both; an empty rect is treated as no rect at all.</summary>
    public PixelRect Union(PixelRect other)
    {
        if (IsEmpty)
        {
            return other;
        }
        if (other.IsEmpty)
        {
            return this;
        }
        // For example, 0,0 10x10 joined with 5,5 10x10 gives edges 0,0 to 15,15, which is 0,0
        // 15x15.
        var left = Math.Min(X, other.X);
        var top = Math.Min(Y, other.Y);
        return FromEdges(left, top,
            Math.Max(Right, other.Right), Math.Max(Bottom, other.Bottom));
    }

    public static PixelRect FromEdges(int left, int top, int right, int bottom) =>
        new(left, top, right - left, bottom - top);

    public override string ToString() => $"{X},{Y} {Width}x{Height}";
}

/// <summary>One display, in device pixels.</summary>
public sealed record MonitorInfo(
    string Device,            // \\.\DISPLAY1
    PixelRect Bounds,         // the whole screen, taskbar or not
    PixelRect WorkArea,       // what is left for windows
    double Scale,             // per-monitor DPI over 96
    bool Primary);
