/*
 * Installs the one-file TaskNest.exe for the current user: copied into a folder (TaskNest under
 * the user's Programs folder unless another is chosen), two Start-menu shortcuts, and an Apps &
 * features entry that remembers the folder and runs --uninstall. Uninstall undoes all of it, puts
 * the taskbar back and removes the folder once this process has ended. A copy running from the
 * target is asked through the command pipe to exit first.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;

namespace TaskNest.Shell;

internal static class Installer
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TaskNest";
    private const string RestoreShortcut = "TaskNest - Restore Windows taskbar";

    /// <summary>This process's exe.</summary>
    public static string ExePath => Environment.ProcessPath!;

    /// <summary>The folder chosen at install, or TaskNest under the user's local Programs folder.</summary>
    public static string InstallFolder
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            return key?.GetValue("InstallLocation") is string { Length: > 0 } chosen
                ? chosen
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TaskNest");
        }
    }

    public static string InstalledExe => Path.Combine(InstallFolder, "TaskNest.exe");

    public static bool IsInstalled => File.Exists(InstalledExe);

    /// <summary>This copy is one self-contained file that can be copied, so a developer's build never offers to install.</summary>
    public static bool CanInstall => string.IsNullOrEmpty(typeof(Installer).Assembly.Location);

    private static string StartMenu => Environment.GetFolderPath(Environment.SpecialFolder.Programs);

    /// <summary>
    /// Installs this exe into folder (InstallFolder when null or empty) and starts the installed copy, which
    /// takes over once this process ends. Silent shows no message boxes. False when it failed.
    /// </summary>
    public static bool Install(string? folder, bool silent)
    {
        var target = string.IsNullOrEmpty(folder) ? InstallFolder : folder;
        var exe = Path.Combine(target, "TaskNest.exe");
        try
        {
            StopCopiesOf(exe);
            Directory.CreateDirectory(target);
            if (!string.Equals(Path.GetFullPath(exe), Path.GetFullPath(ExePath), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(ExePath, exe, overwrite: true);
            }

            Directory.CreateDirectory(StartMenu);
            Shortcut(Path.Combine(StartMenu, "TaskNest.lnk"), exe, "", "Restyles the taskbar");
            Shortcut(Path.Combine(StartMenu, RestoreShortcut + ".lnk"), exe, "--restore", "Puts the Windows taskbar back as Windows draws it");

            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "TaskNest");
                key.SetValue("DisplayVersion", AppEnv.Version);
                key.SetValue("Publisher", "TaskNest");
                key.SetValue("DisplayIcon", exe);
                key.SetValue("InstallLocation", target);
                key.SetValue("UninstallString", $"\"{exe}\" --uninstall");
                key.SetValue("QuietUninstallString", $"\"{exe}\" --uninstall --silent");
                key.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }

            Process.Start(new ProcessStartInfo(exe) { ArgumentList = { "--wait-for", Environment.ProcessId.ToString() } });
            Log.Write($"installed TaskNest {AppEnv.Version} in {target}");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception
                                        or System.Security.SecurityException or System.Runtime.InteropServices.COMException)
        {
            Fail("install", ex, silent, $"TaskNest couldn't be installed in {target}:\n\n{ex.Message}");
            return false;
        }
    }

    /// <summary>Removes TaskNest, after asking unless silent, and puts the taskbar back.</summary>
    public static void Uninstall(bool silent)
    {
        if (!silent && MessageBox.Show("Remove TaskNest from this PC? Your taskbar goes back to how Windows draws it.",
                "TaskNest", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        var folder = InstallFolder;
        try
        {
            StopCopiesOf(InstalledExe);
            Recovery.RestoreEverything();
            Integration.SetStartup(false, InstalledExe);
            File.Delete(Path.Combine(StartMenu, "TaskNest.lnk"));
            File.Delete(Path.Combine(StartMenu, RestoreShortcut + ".lnk"));
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
            // Said before the folder's removal starts, since this process holds files in it until it ends.
            Log.Write("uninstalled TaskNest");
            if (!silent)
            {
                MessageBox.Show("TaskNest has been removed.", "TaskNest", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            if (Directory.Exists(folder))
            {
                // This exe may be the one in the folder, so a hidden cmd waits for it to end, then removes the folder.
                Process.Start(new ProcessStartInfo("cmd.exe", $"/c timeout /t 3 /nobreak >nul & rmdir /s /q \"{folder}\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                });
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or System.Security.SecurityException)
        {
            Fail("uninstall", ex, silent, $"TaskNest couldn't be removed completely:\n\n{ex.Message}");
        }
    }

    /// <summary>Another process is running from this same exe.</summary>
    public static bool SameCopyRunning() => OtherCopiesOf(ExePath).Count > 0;

    /// <summary>Waits a few seconds at most for that process to end; a pid that is gone returns at once.</summary>
    public static void WaitForExit(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            process.WaitForExit(TimeSpan.FromSeconds(5));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // Already gone.
        }
    }

    /// <summary>Asks a copy running from exe to exit, and waits for it.</summary>
    private static void StopCopiesOf(string exe)
    {
        var running = OtherCopiesOf(exe);
        if (running.Count == 0)
        {
            return;
        }
        CommandPipe.Send(["--exit"]);
        foreach (var pid in running)
        {
            WaitForExit(pid);
        }
    }

    private static List<int> OtherCopiesOf(string exe)
    {
        var found = new List<int>();
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
        {
            using (process)
            {
                try
                {
                    if (process.Id != Environment.ProcessId
                        && string.Equals(process.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase))
                    {
                        found.Add(process.Id);
                    }
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
                {
                    // Exited, or not ours to look at.
                }
            }
        }
        return found;
    }

    /// <summary>A .lnk through the shell's own scripting object.</summary>
    private static void Shortcut(string path, string exe, string arguments, string description)
    {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        var link = shell.CreateShortcut(path);
        link.TargetPath = exe;
        link.Arguments = arguments;
        link.WorkingDirectory = Path.GetDirectoryName(exe);
        link.IconLocation = exe + ",0";
        link.Description = description;
        link.Save();
    }

    /// <summary>Logged always; shown too unless silent. The log is opened here, since these paths run before the app starts it.</summary>
    private static void Fail(string context, Exception ex, bool silent, string message)
    {
        Log.Start(AppEnv.DataFolder);
        Log.Write(context, ex);
        if (!silent)
        {
            MessageBox.Show(message, "TaskNest", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
