/*
 * Names an arrangement of displays with a short fingerprint, so a look saved for a display is
 * found again while the same displays sit in the same places, and picks the primary display.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TaskNest.Core;

/// <summary>Questions about the set of displays as a whole.</summary>
public static class Displays
{
    /// <summary>
    /// Twelve hex digits from the device names, bounds and scales, sorted by device, so the order
    /// of the list does not matter and adding, removing or moving a display changes the result.
    /// </summary>
    public static string Fingerprint(IEnumerable<MonitorInfo> monitors)
    {
        var text = string.Join(";", monitors
            .OrderBy(m => m.Device, StringComparer.Ordinal)
            .Select(m => string.Create(CultureInfo.InvariantCulture, $"{m.Device}@{m.Bounds}x{m.Scale}")));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..12];
    }

    /// <summary>The display flagged primary, or the first one when none is. The list must not be empty.</summary>
    public static MonitorInfo Primary(IReadOnlyList<MonitorInfo> monitors)
        => monitors.FirstOrDefault(m => m.Primary) ?? monitors[0];
}
