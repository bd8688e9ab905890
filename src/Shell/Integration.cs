/*
 * Registers TaskNest to start at sign-in as a Task Scheduler task (StartupTask's XML, handed to
 * schtasks.exe), or removes it. No window is shown, and failures are only logged.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using TaskNest.Core;

namespace TaskNest.Shell;

internal static class Integration
{
    /// <summary>Start exe at sign-in, or stop doing so.</summary>
    public static void SetStartup(bool on, string exe)
    {
        try
        {
            if (!on)
            {
                Schtasks("/Delete", "/TN", StartupTask.Name, "/F");
                return;
            }
            // The XML declares UTF-16, so it is saved as UTF-16.
            var xml = Path.Combine(Path.GetTempPath(), "TaskNest-startup.xml");
            File.WriteAllText(xml, StartupTask.BuildXml(exe, $@"{Environment.UserDomainName}\{Environment.UserName}"), Encoding.Unicode);
            try
            {
                Schtasks("/Create", "/TN", StartupTask.Name, "/XML", xml, "/F");
            }
            finally
            {
                File.Delete(xml);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
        {
            Log.Write("start with Windows", ex);
        }
    }

    private static void Schtasks(params string[] args)
    {
        var start = new ProcessStartInfo("schtasks.exe")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardError = true,
        };
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            Log.Write($"schtasks {args[0]} failed ({process.ExitCode}): {error.Trim()}");
        }
    }
}
