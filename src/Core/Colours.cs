/*
 * Converts between hex colour strings and packed ARGB or RGB integers, and judges whether a colour
 * is light.
 */
using System.Globalization;

namespace TaskNest.Core;

/// <summary>Colours written as hex, with or without a leading #.</summary>
public static class Colours
{
    /// <summary>ARGB for RRGGBB (fully opaque) or AARRGGBB, null for anything else.</summary>
    public static uint? Parse(string colour)
    {
        var hex = colour?.Trim().TrimStart('#') ?? "";
        if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
        {
            return null;
        }
        // "FF8800" gives 0xFFFF8800, "#80FF0000" gives 0x80FF0000, and "#FFF" passes TryParse but
        // gives null because it has 3 digits.
        return hex.Length switch
        {
            6 => 0xFF000000u | value,
            8 => value,
            _ => null,
        };
    }

    /// <summary>
    /// Only the low 24 bits are kept, so 0x12FF8800 formats as "#FF8800".
    /// </summary>
    public static string Format(int rgb) => $"#{rgb & 0xFFFFFF:X6}";

    /// <summary>Light enough that dark text reads better on it.</summary>
    public static bool IsLight(int rgb) =>
        0.299 * ((rgb >> 16) & 255) + 0.587 * ((rgb >> 8) & 255) + 0.114 * (rgb & 255) > 150;
}
