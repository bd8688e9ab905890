/*
 * Tests LookResolver.Resolve, which picks one display's bar look from the settings, an arrangement
 * key, the device name, primary and Pro flags, an active profile and an override. It also covers
 * per-display looks, Settings.Tidy clamping, colour parsing and escaping in the startup task XML.
 */
using TaskNest.Core;

namespace TaskNest.Tests;

public class LookTests
{
    /// <summary>
    /// Dock with a tinted surface, so any fallback to the stock or gated look shows up in Shape and
    /// Surface.
    /// </summary>
    private static Settings Styled()
    {
        var settings = new Settings();
        settings.Look = BarLook.Preset(BarShape.Dock);
        settings.Look.Surface = Surface.Tint;
        return settings;
    }

    [Fact]
    public void AnOverrideGivesTheWindowsBar()
    {
        // Even a Pro user's primary display gets the Windows shape and surface while paused.
        var look = LookResolver.Resolve(Styled(), "f", "D1", primary: true, pro: true, null, Override.Paused);
        Assert.Equal((BarShape.Windows, Surface.Windows), (look.Shape, look.Surface));
    }

    [Fact]
    public void AFreeUsersSecondDisplayStaysStockAndTheFirstIsGated()
    {
        var settings = Styled();
        // Without Pro, a non-primary display gets the stock Windows shape. The primary is reduced
        // to Floating with the Windows surface and no shadow.
        var second = LookResolver.Resolve(settings, "f", "D2", primary: false, pro: false, null, Override.None);
        Assert.Equal(BarShape.Windows, second.Shape);
        var first = LookResolver.Resolve(settings, "f", "D1", primary: true, pro: false, null, Override.None);
        Assert.Equal((BarShape.Floating, Surface.Windows, false), (first.Shape, first.Surface, first.Shadow));
        // The user's own look is untouched by the gate.
        Assert.Equal(BarShape.Dock, settings.Look.Shape);
    }

    [Fact]
    public void AProfileBringsItsShapeButKeepsTheUsersSurface()
    {
        var profile = new Profile { When = ProfileCondition.OnBattery, Shape = BarShape.Pill };
        // A profile replaces only the shape. Choosing the Windows shape also brings the Windows
        // surface, as back shows.
        var look = LookResolver.Resolve(Styled(), "f", "D1", primary: true, pro: true, profile, Override.None);
        Assert.Equal((BarShape.Pill, Surface.Tint), (look.Shape, look.Surface));
        var back = LookResolver.Resolve(Styled(), "f", "D1", true, true, new Profile { Shape = BarShape.Windows }, Override.None);
        Assert.Equal((BarShape.Windows, Surface.Windows), (back.Shape, back.Surface));
    }

    [Fact]
    public void ABuyersDisplayWithItsOwnLookWearsIt()
    {
        var settings = Styled();
        // The look is set for device D2 under arrangement f. The lookup under arrangement g still
        // finds it by device, and setting null clears it.
        settings.SetOwnLook("f", "D2", BarLook.Preset(BarShape.Edge));
        Assert.Equal(BarShape.Edge, LookResolver.Resolve(settings, "f", "D2", false, true, null, Override.None).Shape);
        // Another arrangement still finds it by the device alone.
        Assert.Equal(BarShape.Edge, settings.OwnLook("g", "D2")?.Shape);
        settings.SetOwnLook("f", "D2", null);
        Assert.Null(settings.OwnLook("f", "D2"));
    }

    [Fact]
    public void TidyBringsEveryValueBackIntoRange()
    {
        // Null members and out-of-range look values are repaired in place. Opacity 5 becomes 20,
        // MarginTop 30 becomes 16, the unknown tint becomes accent and the undefined shape 42
        // becomes Floating.
        var settings = new Settings { Look = null!, Profiles = null!, PauseHotkey = null! };
        settings.MonitorLooks["D2"] = new BarLook { Opacity = 5, MarginTop = 30, Tint = "blue", Shape = (BarShape)42 };
        settings.Tidy();
        Assert.NotNull(settings.Look);
        Assert.Empty(settings.Profiles);
        Assert.Equal("", settings.PauseHotkey);
        var look = settings.MonitorLooks["D2"];
        Assert.Equal((20, 16, "accent", BarShape.Floating), (look.Opacity, look.MarginTop, look.Tint, look.Shape));
    }

    [Fact]
    public void ColoursParseSixAndEightDigitsOnly()
    {
        // A leading # is optional. Six digits get an alpha of FF, and eight digits carry their own
        // alpha. Format drops the alpha byte and prints #RRGGBB.
        Assert.Equal(0xFFFF8800u, Colours.Parse("#FF8800"));
        Assert.Equal(0x80FF0000u, Colours.Parse("80FF0000"));
        Assert.Null(Colours.Parse("#FFF"));
        Assert.Null(Colours.Parse("red"));
        Assert.Equal("#FF8800", Colours.Format(0x12FF8800));
        Assert.True(Colours.IsLight(0xEEEEEE));
        Assert.False(Colours.IsLight(0x1F1F1F));
    }

    [Fact]
    public void StartupTaskEscapesThePathAndUser()
    {
        // The path holds & and the user holds < and >. Parsing the XML and comparing element
        // values shows they were escaped rather than inserted raw.
        var xml = StartupTask.BuildXml(@"C:\A&B\TaskNest.exe", "PC\\<me>");
        var task = System.Xml.Linq.XDocument.Parse(xml);
        Assert.Contains(task.Descendants(), e => e.Name.LocalName == "Command" && e.Value == @"C:\A&B\TaskNest.exe");
        Assert.Contains(task.Descendants(), e => e.Name.LocalName == "UserId" && e.Value == "PC\\<me>");
    }
}
