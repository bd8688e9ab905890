/*
 * Matches user profiles against a Conditions snapshot: Active walks the profiles in order and
 * returns the first one that Applies accepts. App lists go through AppNames and Normalise, so a
 * profile's entries and running process names compare as bare lower-case names. WatchesApps tells
 * the caller whether any enabled profile needs running apps at all.
 */
namespace TaskNest.Core;

using System.IO;

/// <summary>
/// The matching, which lives here rather than in the app so it can be tested
/// without Win32 or a main window.
/// </summary>
public static class Profiles
{
    /// <summary>
    /// The app list a profile shares, lower-cased, with any folder and a
    /// trailing <c>.exe</c> dropped.
    ///
    /// A profile watches a program, and people naturally write the executable
    /// out in full or copy a path across: <c>notepad</c>, <c>NOTEPAD.EXE</c>
    /// because that is how the task shows in Task Manager, or
    /// <c>C:\Windows\System32\notepad.exe</c> because that is what the
    /// application ran as. Any of them should be the same app.
    /// </summary>
    public static HashSet<string> AppNames(string list)
    {
        // Commas, semicolons and line breaks all separate entries, and names that normalise to
        // nothing, such as a bare folder path or just ".exe", are dropped; "Notepad.exe;
        // C:\Tools\code.EXE" gives {notepad, code}.
        return list
            .Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Normalise)
            .Where(n => n.Length > 0)
            .ToHashSet();
    }

    /// <summary>
    /// One app, the way <see cref="AppNames"/> keeps it. Separate because a
    /// profile's list and a window's process are the same kind of thing and
    /// have to be compared as one.
    /// </summary>
    public static string Normalise(string name)
    {
        // Quotes come off before the folder is cut away, so a pasted path in quotes still reduces
        // to its file name, and invariant lower-casing keeps the result the same in every culture.
        string n = Path.GetFileName(name.Trim().Trim('"')).ToLowerInvariant();
        // The suffix test runs after lower-casing, so the ordinal check still catches ".EXE"; only
        // one trailing ".exe" is removed.
        return n.EndsWith(".exe", StringComparison.Ordinal) ? n[..^4] : n;
    }

    /// <summary>
    /// Whether this profile applies to what is happening right now. A disabled
    /// profile never does.
    /// </summary>
    public static bool Applies(Profile profile, Conditions now)
    {
        if (!profile.Enabled)
        {
            return false;
        }

        // An unknown condition value matches nothing. AppRunning parses the profile's list again
        // on every call, and one shared name is enough.
        return profile.When switch
        {
            ProfileCondition.FullScreen => now.FullScreen,
            ProfileCondition.Presenting => now.Presenting,
            ProfileCondition.OnBattery => now.OnBattery,
            ProfileCondition.AppRunning => AppNames(profile.Apps).Overlaps(now.RunningApps),
            _ => false,
        };
    }

    /// <summary>
    /// The profile to apply, or <c>null</c> for the default look.
    ///
    /// First match wins, so the order the user put them in is the one that
    /// happens. That is the only rule anyone would understand.
    /// </summary>
    public static Profile? Active(IEnumerable<Profile> profiles, Conditions now)
    {
        // Disabled profiles fail Applies, so they are skipped rather than stopping the search.
        return profiles.FirstOrDefault(p => Applies(p, now));
    }

    /// <summary>
    /// Whether any enabled profile keys off an application, so the watcher
    /// that looks for apps coming and going only runs when something is
    /// actually listening.
    /// </summary>
    public static bool WatchesApps(IEnumerable<Profile> profiles)
    {
        return profiles.Any(p => p.Enabled && p.When == ProfileCondition.AppRunning);
    }
}
