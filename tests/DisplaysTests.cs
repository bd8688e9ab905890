/*
 * Checks the Displays helpers on two fixed monitors: a 1920x1080 unflagged one at the origin, and
 * a 2560x1440 flagged one at scale 1.5 to its right.
 */
using TaskNest.Core;

namespace TaskNest.Tests;

public class DisplaysTests
{
    private static readonly MonitorInfo One = new(@"\\.\DISPLAY1", new PixelRect(0, 0, 1920, 1080), new PixelRect(0, 0, 1920, 1032), 1, false);
    private static readonly MonitorInfo Two = new(@"\\.\DISPLAY2", new PixelRect(1920, 0, 2560, 1440), new PixelRect(1920, 0, 2560, 1392), 1.5, true);

    [Fact]
    public void FingerprintIgnoresOrderButNotArrangement()
    {
        // The fingerprint must match for the same set in either order. It must change when a
        // display is dropped or when Two moves to the left side at x = -2560.
        Assert.Equal(Displays.Fingerprint([One, Two]), Displays.Fingerprint([Two, One]));
        Assert.NotEqual(Displays.Fingerprint([One, Two]), Displays.Fingerprint([One]));
        Assert.NotEqual(Displays.Fingerprint([One, Two]), Displays.Fingerprint([One, Two with { Bounds = new PixelRect(-2560, 0, 2560, 1440) }]));
    }

    [Fact]
    public void PrimaryIsTheFlaggedDisplayOrTheFirst()
    {
        Assert.Same(Two, Displays.Primary([One, Two]));
        // With no display flagged, Primary returns the first in the list.
        Assert.Same(One, Displays.Primary([One, Two with { Primary = false }]));
    }
}
