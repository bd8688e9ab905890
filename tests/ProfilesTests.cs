/*
 * Tests profile matching: Profiles.AppNames normalises a typed app list, and Profiles.Active
 * returns the first enabled profile whose condition holds.
 */
using TaskNest.Core;

namespace TaskNest.Tests;

public class ProfilesTests
{
    /// <summary>
    /// Running leaves all three flags false; the battery case below sets the third flag.
    /// </summary>
    private static Conditions Running(params string[] apps) => new(false, false, false, apps.ToHashSet());

    [Fact]
    public void AppNamesAreNormalisedToBareLowerCaseNames()
    {
        // Semicolons and newlines both separate names. Quotes, folders and .exe in any case are
        // stripped, and a bare .exe leaves nothing.
        Assert.Equal(["notepad", "code"], Profiles.AppNames("Notepad.exe; \"C:/Tools/code.EXE\"\n.exe"));
    }

    [Fact]
    public void TheFirstEnabledMatchWins()
    {
        var disabled = new Profile { When = ProfileCondition.AppRunning, Apps = "NOTEPAD.EXE", Enabled = false, Shape = BarShape.Dock };
        var apps = new Profile { When = ProfileCondition.AppRunning, Apps = "notepad", Shape = BarShape.Pill };
        var battery = new Profile { When = ProfileCondition.OnBattery, Shape = BarShape.Edge };
        Assert.Same(apps, Profiles.Active([disabled, apps, battery], Running("notepad")));
        Assert.Same(battery, Profiles.Active([disabled, apps, battery], new Conditions(false, false, true, new HashSet<string>())));
        // With no conditions nothing matches, and WatchesApps ignores the disabled app profile.
        Assert.Null(Profiles.Active([disabled, apps, battery], Conditions.None));
        Assert.False(Profiles.WatchesApps([disabled, battery]));
    }
}
