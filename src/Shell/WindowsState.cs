/*
 * Answers questions about the current desktop by asking Win32 at the moment of the call, with
 * nothing cached: whether the task switcher is up, which monitor a maximised foreground window is
 * on, whether the machine runs on battery, which processes exist, and the taskbar's auto-hide
 * flag. ShellEvents adds WinEvent hooks that tell callers when to ask again. Foreground changes
 * and restores from minimised go to one callback, and moves of windows in Explorer's process go to
 * another. The location hook is tied to Explorer's process id, so WatchExplorer must be called
 * again after Explorer restarts, and Dispose releases every hook.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using static TaskNest.Shell.Native;

namespace TaskNest.Shell;

/// <summary>What Windows is doing right now, read fresh at the moment we need it.</summary>
internal static class WindowsState
{
    /// <summary>Win11 task view and the alt-tab overlay are full desktops, however they end.</summary>
    private static readonly HashSet<string> SwitcherClasses = new(StringComparer.Ordinal)
    {
        "XamlExplorerHostIslandWindow", "MultitaskingViewFrame",
        "TaskSwitcherWnd", "TaskSwitcherOverlayWnd",
    };

    /// <summary>Foreground but never an app: the desktop wallpaper, shell chrome etc.</summary>
    private static readonly HashSet<string> ShellClasses = new(StringComparer.Ordinal)
    {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
        "Windows.UI.Core.CoreWindow", "NotifyIconOverflowWindow",
        "TopLevelWindowForOverflowXamlIsland", "XamlExplorerHostIslandWindow",
    };

    /// <summary>
    /// True the instant the user is choosing a window rather than using one.
    /// <para/>
    /// Task view keeps the window they came from in the foreground underneath
    /// itself, so it has to be told apart by what the foreground IS, not by
    /// anything having been seen happening.
    /// </summary>
    public static bool TaskSwitcherOpen()
    {
        var foreground = GetForegroundWindow();
        // With no foreground window (0) the answer is false. Otherwise it is true only when the
        // foreground's class is one of the switcher classes.
        return foreground != 0 && SwitcherClasses.Contains(ClassName(foreground));
    }

    /// <summary>The monitor a maximised window covers, or null.</summary>
    public static string? MaximisedMonitor()
    {
        var foreground = GetForegroundWindow();
        // Minimised windows can still report zoomed, so IsIconic rules them out.
        if (foreground == 0 || !IsZoomed(foreground) || IsIconic(foreground))
        {
            return null;
        }
        if (ShellClasses.Contains(ClassName(foreground)))
        {
            return null;                                 // the desktop is "zoomed" too
        }
        // Our own windows, the bar among them, never count as a maximised app.
        GetWindowThreadProcessId(foreground, out var pid);
        if (pid == Environment.ProcessId)
        {
            return null;
        }

        var monitor = MonitorFromWindow(foreground, 2); // MONITOR_DEFAULTTONEAREST
        var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
        // The result is the monitor's device name (szDevice), the same string MonitorInfo.Device
        // carries. It is null when the monitor cannot be queried.
        return GetMonitorInfo(monitor, ref info) ? info.szDevice : null;
    }

    /// <summary>Unplugging turns the taskbar back on, so the bar has to see that happen.</summary>
    public static bool OnBattery()
    {
        // ACLineStatus 0 means the machine is unplugged. False also comes back when the power
        // status call fails.
        return GetSystemPowerStatus(out var power)
            && power.ACLineStatus == 0
            && (power.BatteryFlag & 128) == 0;
    }

    /// <summary>Process names currently running, for "while this app is open" profiles.</summary>
    public static HashSet<string> RunningApps()
    {
        // Names are stored lower-cased and compared ordinally, so a caller must lower-case the
        // names it looks up.
        HashSet<string> names = new(StringComparer.Ordinal);
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // Each Process is disposed right after its name is read, whether the read succeeds
                // or not.
                try { names.Add(process.ProcessName.ToLowerInvariant()); }
                catch (InvalidOperationException) { }   // it exited between the snapshot and us asking
            }
        }
        return names;
    }

    /// <summary>
    /// What the shell says the user is doing: a full-screen app or game gives FullScreen, and
    /// presentation mode gives Presenting. A failed call gives neither.
    /// </summary>
    public static (bool FullScreen, bool Presenting) Busy()
    {
        if (SHQueryUserNotificationState(out var state) != 0)
        {
            return (false, false);
        }
        return (state is QUNS_BUSY or QUNS_RUNNING_D3D_FULL_SCREEN, state == QUNS_PRESENTATION_MODE);
    }

    public static bool AutoHide
    {
        get
        {
            var data = new APPBARDATA { cbSize = Marshal.SizeOf<APPBARDATA>() };
            return (SHAppBarMessage(4, ref data) & 1) != 0;     // ABM_GETSTATE, ABS_AUTOHIDE
        }
        set
        {
            // The setter reads the current state through the getter first, so a redundant set
            // costs one query and no message.
            if (AutoHide == value)
            {
                return;                 // setting it anyway makes Explorer redraw the whole screen
            }
            // The new state is sent along with the handle of the primary taskbar window. lParam 1
            // asks for auto-hide and 0 turns it off.
            var data = new APPBARDATA
            {
                cbSize = Marshal.SizeOf<APPBARDATA>(),
                hWnd = FindWindowEx(0, 0, "Shell_TrayWnd", null),
                lParam = value ? 1 : 0,
            };
            SHAppBarMessage(10, ref data);                       // ABM_SETSTATE
        }
    }

    /// <summary>
    /// Put a window in the foreground. Windows refuses when a background
    /// process asks without having had input, so borrow our thread's input
    /// queue from the process that does have it.
    /// </summary>
    public static void ForceForeground(IntPtr hwnd)
    {
        var current = GetForegroundWindow();
        if (current == hwnd)
        {
            return;
        }
        var ourThread = GetCurrentThreadId();
        var theirThread = GetWindowThreadProcessId(current, out _);
        // Attaching is skipped when there is no foreground thread, when it is our own thread, or
        // when AttachThreadInput fails. attached records which of these happened, so the finally
        // block detaches only what was attached.
        var attached = theirThread != 0 && theirThread != ourThread
            && AttachThreadInput(ourThread, theirThread, true);
        try
        {
            SetForegroundWindow(hwnd);
        }
        finally
        {
            if (attached)
            {
                AttachThreadInput(ourThread, theirThread, false);
            }
        }
    }
}

/// <summary>Shell events delivered to us instead of polled.</summary>
internal sealed class ShellEvents : IDisposable
{
    private readonly List<IntPtr> _hooks = [];
    /// <summary>
    /// The delegate is kept in a field so it stays alive while native code holds the callback. A
    /// temporary would be garbage-collected and the hooks would call into freed memory.
    /// </summary>
    private readonly Native.WinEventProc _proc;
    private readonly Action _foregroundChanged;
    private readonly Action<IntPtr> _windowMoved;
    private IntPtr _locationHook;
    private uint _explorerPid;

    public ShellEvents(Action foregroundChanged, Action<IntPtr> windowMoved)
    {
        _foregroundChanged = foregroundChanged;
        _windowMoved = windowMoved;
        _proc = OnEvent;
        // Foreground and minimise-end hooks use pid 0, so they watch every process except ours.
        Hook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, 0);
        Hook(EVENT_SYSTEM_MINIMIZEEND, EVENT_SYSTEM_MINIMIZEEND, 0);
        WatchExplorer();
    }

    /// <summary>LOCATIONCHANGE is per process, and explorer's pid changes on restart.</summary>
    public void WatchExplorer()
    {
        GetWindowThreadProcessId(FindWindowEx(0, 0, "Shell_TrayWnd", null), out var pid);
        // If Explorer's pid is the same and a hook is still in place, there is nothing to redo. A
        // pid of 0 (no taskbar window found) leaves no location hook at all.
        if (pid == _explorerPid && _locationHook != 0)
        {
            return;
        }
        // The old hook is removed from _hooks too, so Dispose never unhooks it a second time.
        if (_locationHook != 0)
        {
            UnhookWinEvent(_locationHook);
            _hooks.Remove(_locationHook);
            _locationHook = 0;
        }
        _explorerPid = pid;
        if (pid != 0)
        {
            _locationHook = Hook(EVENT_OBJECT_LOCATIONCHANGE, EVENT_OBJECT_LOCATIONCHANGE, pid);
        }
    }

    private IntPtr Hook(uint min, uint max, uint pid)
    {
        // With WINEVENT_OUTOFCONTEXT, callbacks arrive on the thread that set the hook through its
        // message loop. WINEVENT_SKIPOWNPROCESS stops the bar's own windows from raising events.
        var hook = SetWinEventHook(min, max, 0, _proc, pid, 0,
            WINEVENT_OUTOFCONTEXT | WINEVENT_SKIPOWNPROCESS);
        if (hook != 0)
        {
            _hooks.Add(hook);
        }
        return hook;
    }

    private void OnEvent(IntPtr hook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
    {
        try
        {
            if (eventType == EVENT_OBJECT_LOCATIONCHANGE)
            {
                // LOCATIONCHANGE also fires for carets, scroll bars and child objects. Only the
                // window itself (OBJID_WINDOW, child 0) is passed on.
                if (idObject == OBJID_WINDOW && idChild == 0)
                {
                    _windowMoved(hwnd);
                }
            }
            else
            {
                _foregroundChanged();
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed so none escapes into the native callback.
            Log.Write("shell event", ex);
        }
    }

    public void Dispose()
    {
        foreach (var hook in _hooks)
        {
            UnhookWinEvent(hook);
        }
        _hooks.Clear();
    }
}
