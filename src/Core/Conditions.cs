/*
 * Holds one snapshot of the signals that profile matching tests, from screen state and power to
 * running app names.
 */
namespace TaskNest.Core;

using System.Collections.Generic;

/// <summary>
/// Everything a taskbar profile can be conditional on.
///
/// The signals a profile can watch: a full-screen window, presenting, running
/// on battery, and which apps are running.
/// </summary>
public sealed record Conditions(bool FullScreen, bool Presenting, bool OnBattery, IReadOnlySet<string> RunningApps)
{
    /// <summary>
    /// All false with no apps, so no profile can apply against it.
    /// </summary>
    public static readonly Conditions None = new(false, false, false, new HashSet<string>());
}
