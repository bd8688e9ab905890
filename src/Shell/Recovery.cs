/*
 * Puts the taskbar back without the running app's records: every taskbar window loses TaskNest's
 * marks, and the auto-hide value TaskNest saved before changing it is written back. Run by
 * --restore, the Start-menu restore shortcut, Uninstall and the crash handler. It never throws.
 */
using TaskNest.Core;

namespace TaskNest.Shell;

internal static class Recovery
{
    public static void RestoreEverything()
    {
        try
        {
            TaskbarStyler.RestoreBlindly();
        }
        catch (Exception ex)
        {
            Log.Write("restore taskbars", ex);
        }
        try
        {
            // The saved value is written back once, then forgotten, so a later start doesn't restore it again.
            var config = ConfigStore.Load(AppEnv.DataFolder);
            if (config.OriginalAutoHide is { } original)
            {
                WindowsState.AutoHide = original;
                config.OriginalAutoHide = null;
                ConfigStore.Save(AppEnv.DataFolder, config);
            }
        }
        catch (Exception ex)
        {
            Log.Write("restore auto-hide", ex);
        }
    }
}
