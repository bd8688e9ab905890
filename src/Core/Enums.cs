/*
 * The named choices the looks, settings, profiles and overrides are built from.
 */
namespace TaskNest.Core;

/// <summary>The outline a taskbar is drawn in. Windows, the first, is the real taskbar.</summary>
public enum BarShape
{
    Windows,
    Floating,
    Pill,
    Dock,
    Island,
    Edge,
}

/// <summary>What the bar is filled with. Windows, the first, is the free one.</summary>
public enum Surface
{
    Windows,
    SeeThrough,
    Frosted,
    Tint,
}

/// <summary>The screen edge a taskbar is docked to.</summary>
public enum BarEdge
{
    Bottom,
    Top,
}

/// <summary>Why a bar is drawn as Windows draws it for now, in order of priority.</summary>
public enum Override
{
    None,
    Paused,
    HighContrast,
    Peeking,
    Switching,
    Maximised,
}

/// <summary>Who decides whether the taskbar hides itself.</summary>
public enum AutoHideMode
{
    /// <summary>Auto-hide is left to Windows.</summary>
    Windows,
    Always,
    WhenMaximised,
}

/// <summary>What a profile waits for.</summary>
public enum ProfileCondition
{
    FullScreen,
    Presenting,
    OnBattery,
    AppRunning,
}
