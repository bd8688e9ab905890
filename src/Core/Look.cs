/*
 * Defines how a bar is drawn and the rules that can replace it. BarLook holds numbers, flags and a
 * tint string, with defaults that suit a floating bar. Preset adjusts those defaults for each
 * shape. Tidy is the one place that forces values back into range after a load or an import.
 * Profile pairs a condition with a target shape and phrases itself as a line for a list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaskNest.Core;

/// <summary>Rounded corners, a tint, and room between the bar and the edge.</summary>
public sealed class BarLook
{
    public Surface Surface { get; set; }

    public BarShape Shape { get; set; } = BarShape.Floating;
    public int CornerRadius { get; set; } = 12;

    /// <summary>Floating and Dock only; 0 puts the bar up against the screen edge.</summary>
    public int MarginLeft { get; set; } = 8;
    public int MarginTop { get; set; } = 6;
    public int MarginRight { get; set; } = 8;
    public int MarginBottom { get; set; } = 6;

    /// <summary>Inset from the bar's ends to where its tools stop, Dock only.</summary>
    public int DockPadding { get; set; } = 6;

    public bool ShowTray { get; set; } = true;
    public bool ShowWidgets { get; set; } = true;

    /// <summary>20 to 100. Below 100 the bar shows whatever window is behind it.</summary>
    public int Opacity { get; set; } = 80;
    public string Tint { get; set; } = "accent";

    /// <summary>How hard the tint is pushed through the backdrop effect, 0 to 100.</summary>
    public int TintStrength { get; set; } = 55;

    public bool SmoothCorners { get; set; } = true;
    public bool Shadow { get; set; } = true;
    public int ShadowStrength { get; set; } = 45;

    /// <summary>Take every number to its limits. Ranges live here, nowhere else.</summary>
    public BarLook Tidy()
    {
        // Values outside a range are pulled to its nearest end. For example, an Opacity of 5
        // becomes 20 and a MarginTop of 30 becomes 16.
        CornerRadius = Math.Clamp(CornerRadius, 0, 40);
        MarginLeft = Math.Clamp(MarginLeft, 0, 400);
        MarginRight = Math.Clamp(MarginRight, 0, 400);
        MarginTop = Math.Clamp(MarginTop, 0, 16);
        MarginBottom = Math.Clamp(MarginBottom, 0, 16);
        DockPadding = Math.Clamp(DockPadding, 0, 40);
        Opacity = Math.Clamp(Opacity, 20, 100);
        TintStrength = Math.Clamp(TintStrength, 0, 100);
        ShadowStrength = Math.Clamp(ShadowStrength, 0, 100);
        // JsonStringEnumConverter also accepts numbers by default, so a hand-edited file can hold
        // an enum value that has no name.
        if (!Enum.IsDefined(Shape))
        {
            Shape = BarShape.Floating;
        }
        if (!Enum.IsDefined(Surface))
        {
            Surface = Surface.Windows;
        }
        // Tint must be "accent" or hex that Colours.Parse accepts. Anything else falls back to
        // "accent".
        if (Tint != "accent" && Colours.Parse(Tint) == null)
        {
            Tint = "accent";
        }
        return this;
    }

    /// <summary>The starting look for a shape.</summary>
    public static BarLook Preset(BarShape shape)
    {
        var look = new BarLook { Shape = shape };
        // Shapes without a case, Floating among them, keep the property defaults. Edge sets
        // MarginBottom to 0, which puts the bar against the bottom edge.
        switch (shape)
        {
            case BarShape.Pill:
                look.MarginLeft = look.MarginRight = 12;
                look.MarginTop = look.MarginBottom = 6;
                break;
            case BarShape.Dock:
                look.CornerRadius = 14;
                look.MarginTop = look.MarginBottom = 5;
                break;
            case BarShape.Island:
                look.CornerRadius = 12;
                break;
            case BarShape.Edge:
                look.CornerRadius = 14;
                look.MarginTop = 4;
                look.MarginBottom = 0;
                break;
        }
        return look;
    }

    /// <summary>
    /// Every property is a value type or an immutable string, so a memberwise copy shares nothing
    /// with the original.
    /// </summary>
    public BarLook Clone() => (BarLook)MemberwiseClone();

    /// <summary>
    /// Both sides are serialised with default options, so every public property is compared in the
    /// same order and enums are written as numbers.
    /// </summary>
    public bool SameAs(BarLook other) => JsonSerializer.Serialize(this)
        == JsonSerializer.Serialize(other);
}

/// <summary>One rule, checked in order, and the first that matches wins.</summary>
public sealed class Profile
{
    public ProfileCondition When { get; set; }
    public bool Enabled { get; set; } = true;

    /// <summary>What to become; Windows means back to the real taskbar.</summary>
    public BarShape Shape { get; set; }

    /// <summary>Semicolon separated process names, for "while one of these is open".</summary>
    public string Apps { get; set; } = "";

    public Profile Clone() => (Profile)MemberwiseClone();

    /// <summary>How the rule reads in a list, in the user's own words rather than ours.</summary>
    public string Describe() => When switch
    {
        ProfileCondition.FullScreen => "While a game or video is full screen",
        ProfileCondition.Presenting => "While presenting",
        ProfileCondition.OnBattery => "On battery",
        ProfileCondition.AppRunning => Apps.Trim().Length > 0 ? "While " + Apps.Trim() + " is open" : "While an app is open",
        _ => "",
    };
}
