/*
 * Holds everything the user chooses, apart from what the app records for itself, which AppConfig
 * wraps around it. Tidy repairs what deserialisation can leave null or out of range, and Clone
 * makes a deep copy that can be edited without touching the original. Per-monitor looks are stored
 * twice, once under a fingerprint-and-device key and once under the device alone. That lets a
 * lookup fall back to the device when the fingerprint no longer matches.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TaskNest.Core;

/// <summary>Everything the user decides, separate from anything we keep for ourselves.</summary>
public sealed class Settings
{
    /// <summary>Used by a display with no look of its own.</summary>
    public BarLook Look { get; set; } = new();

    /// <summary>A display's own look, keyed by its fingerprint and device, and by its device alone.</summary>
    public Dictionary<string, BarLook> MonitorLooks { get; set; } = [];

    /// <summary>Come back down when the foreground window covers a screen.</summary>
    public bool RestoreWhenMaximised { get; set; } = false;

    public bool RestoreOnTaskSwitch { get; set; } = false;

    public AutoHideMode AutoHide { get; set; } = AutoHideMode.Windows;
    public bool PauseInHighContrast { get; set; } = true;
    public bool StartWithWindows { get; set; } = false;
    public bool Paused { get; set; }

    public string PauseHotkey { get; set; } = "Ctrl+Alt+B";
    public string PeekHotkey { get; set; } = "";
    public string TrayHotkey { get; set; } = "";

    /// <summary>Checked in order; the first that matches wins, none means the default.</summary>
    public List<Profile> Profiles { get; set; } = [];

    public bool AutoUpdateCheck { get; set; } = true;
    public bool TourShown { get; set; } = false;

    /// <summary>Fills in what a loaded or imported file left out and brings every look within range.</summary>
    public Settings Tidy()
    {
        // JSON can set Look or a collection to null explicitly, which skips the initialisers, so
        // each is rebuilt here.
        Look = (Look ?? new BarLook()).Tidy();
        MonitorLooks ??= [];
        foreach (var look in MonitorLooks.Values)
        {
            look.Tidy();
        }
        Profiles ??= [];
        PauseHotkey ??= "";
        PeekHotkey ??= "";
        TrayHotkey ??= "";
        return this;
    }

    public Settings Clone()
    {
        // The memberwise copy covers the value and string properties. The looks and profiles are
        // cloned separately below, so edits to the copy never reach this instance.
        var copy = (Settings)MemberwiseClone();
        copy.Look = Look.Clone();
        copy.MonitorLooks = MonitorLooks.ToDictionary(p => p.Key, p => p.Value.Clone());
        copy.Profiles = Profiles.Select(p => p.Clone()).ToList();
        return copy;
    }

    public static string MonitorKey(string fingerprint, string device) => fingerprint + "|" + device;

    /// <summary>
    /// For example, "A|\\.\DISPLAY1" is tried first and then "\\.\DISPLAY1". The result is null
    /// when neither key is present.
    /// </summary>
    public BarLook? OwnLook(string fingerprint, string device)
        => MonitorLooks.GetValueOrDefault(MonitorKey(fingerprint, device))
           ?? MonitorLooks.GetValueOrDefault(device);

    public void SetOwnLook(string fingerprint, string device, BarLook? look)
    {
        if (look == null)
        {
            MonitorLooks.Remove(MonitorKey(fingerprint, device));
            MonitorLooks.Remove(device);
            return;
        }
        MonitorLooks[MonitorKey(fingerprint, device)] = look;
        // The device-only entry gets its own clone, so later edits to one entry never change the
        // other.
        MonitorLooks[device] = look.Clone();
    }
}

/// <summary>Anything the user did not choose lives next to the settings rather than inside them.</summary>
public sealed class AppConfig
{
    public int Version { get; set; } = 1;
    public Settings Settings { get; set; } = new();

    public DateTime? LastUpdateCheck { get; set; }

    /// <summary>Null means we never changed it and Windows owns its own value.</summary>
    public bool? OriginalAutoHide { get; set; }
}
