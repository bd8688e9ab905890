/*
 * Keeps one notification-area icon, uID 1, registered against the app's message window and turns
 * clicks on it into actions. Every Shell_NotifyIcon call builds its struct through Data, which
 * rebuilds the tooltip from current settings and sets uFlags to say which fields the shell should
 * read. The shell reports clicks as CallbackMessage, which HandleMessage claims. A left click
 * opens settings and a right click builds TrayMenu at the cursor. The menu is built from settings
 * each time it opens, so nothing has to refresh it.
 */
using System.Runtime.InteropServices;
using TaskNest.Core;
using TaskNest.Shell;
using N = TaskNest.Shell.Native;

namespace TaskNest.UI;

/// <summary>The notification-area icon. One struct does its three jobs (add, modify, delete)
/// with the field set switched by <see cref="N.NOTIFYICONDATA.uFlags"/>.</summary>
internal sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// An application-range message id that the shell sends to hWnd, with the mouse event in
    /// lParam.
    /// </summary>
    private const int CallbackMessage = N.WM_APP + 10;
    private const uint NIM_ADD = 0x0, NIM_MODIFY = 0x1, NIM_DELETE = 0x2;
    private const uint NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4, NIF_INFO = 0x10;
    private const int WM_LBUTTONUP = 0x0202;

    private readonly TaskNestApp _app;
    /// <summary>
    /// A small icon handle owned by this object, released in Dispose when nonzero.
    /// </summary>
    private readonly IntPtr _icon;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, IntPtr large, out IntPtr small, uint count);

    public TrayIcon(TaskNestApp app)
    {
        _app = app;
        // Asks for one small icon, index 0, from the running executable. A zero large pointer
        // means no large icon is wanted.
        ExtractIconEx(Environment.ProcessPath!, 0, IntPtr.Zero, out _icon, 1);
        Recreate();
    }

    /// <summary>Explorer restarting erases the icon; adding it again with the same uID is enough.</summary>
    public void Recreate()
    {
        // Adding sets the callback message, icon and tooltip at once. Calling this again after
        // Explorer restarts re-registers all three.
        var data = Data(NIF_MESSAGE | NIF_ICON | NIF_TIP);
        N.Shell_NotifyIcon(NIM_ADD, ref data);
    }

    public void Update()
    {
        // Only NIF_TIP is set, so the shell applies the new tooltip and ignores the other fields
        // Data fills in.
        var data = Data(NIF_TIP);
        N.Shell_NotifyIcon(NIM_MODIFY, ref data);
    }

    public void Balloon(string text)
    {
        // NIF_INFO makes the shell show szInfo as a balloon titled TaskNest. The tooltip Data
        // computes is not applied by this call.
        var data = Data(NIF_INFO);
        data.szInfo = text;
        data.szInfoTitle = "TaskNest";
        data.dwInfoFlags = 0x1;
        N.Shell_NotifyIcon(NIM_MODIFY, ref data);
    }

    private N.NOTIFYICONDATA Data(uint flags)
    {
        // szTip is 128 characters including its terminator, so 127 of text.
        string tip = "TaskNest";
        // The tooltip reads "TaskNest · paused" while paused, or "TaskNest · Dock" for example. An
        // active profile appends its lowercased description.
        if (_app.Settings.Paused) tip += " · paused";
        else tip += " · " + _app.Settings.Look.Shape;
        var active = _app.ActiveProfile;
        if (active is not null) tip += " · " + active.Describe().ToLowerInvariant();
        // The tooltip is cut to 127 characters, the most that szTip can hold before its
        // terminator.
        if (tip.Length > 127) tip = tip[..127];
        return new N.NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<N.NOTIFYICONDATA>(),
            hWnd = _app.MessageHandle,
            uID = 1,
            uFlags = flags,
            uCallbackMessage = CallbackMessage,
            hIcon = _icon,
            szTip = tip,
            szInfo = "", szInfoTitle = "",
        };
    }

    public bool HandleMessage(int msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg != CallbackMessage) return false;
        // The low word of lParam carries the mouse message the shell is reporting.
        switch ((int)lParam & 0xFFFF)
        {
            case WM_LBUTTONUP: _app.OpenSettings(); break;
            case N.WM_RBUTTONUP: TrayMenu.Show(_app); break;
        }
        // Every callback message is reported as handled, including mouse events that trigger no
        // action here.
        return true;
    }

    public void Dispose()
    {
        // Deletion needs only the window and uID, so no fields are flagged.
        var data = Data(0);
        N.Shell_NotifyIcon(NIM_DELETE, ref data);
        if (_icon != IntPtr.Zero) N.DestroyIcon(_icon);
    }
}

/// <summary>The tray menu, built as a native menu.</summary>
internal static class TrayMenu
{
    /// <summary>
    /// Builds a native menu from the current settings every time it is shown, so check marks,
    /// labels and enabled states always match the present state.
    /// </summary>
    public static void Show(TaskNestApp app)
    {
        var s = app.Settings;
        bool pro = app.Pro;

        var menu = new NativeMenu();
        menu.Add("Settings", () => app.OpenSettings(), false, true, false, true, "\uE713");
        menu.Separator();

        var style = menu.Sub("Style", symbol: "\uE771");
        foreach (var (shape, label, symbol) in new[]
        {
            (BarShape.Windows, "Windows taskbar", "\uE7F4"),
            (BarShape.Floating, "Floating", "\uE9A6"),
            (BarShape.Pill, "Pill", "\uEA3A"),
            (BarShape.Dock, "Dock", "\uE8A9"),
            (BarShape.Island, "Island", "\uF0E2"),
            (BarShape.Edge, "Edge", "\uE76C"),
        })
        {
            // The label alone marks Pro shapes for users without Pro. The same SetShape action is
            // attached either way.
            string text = Features.IsProShape(shape) && !pro ? label + "  (Pro)" : label;
            style.Add(text, () => app.SetShape(shape), s.Look.Shape == shape, true, true, false, symbol);
        }

        // The tray-and-clock toggle only applies to Dock, Island and Edge, so it is disabled for
        // the other shapes.
        bool surround = s.Look.Shape is BarShape.Dock or BarShape.Island or BarShape.Edge;
        menu.Add("Show the tray and clock", app.ToggleTray, check: s.Look.ShowTray, enabled: surround, symbol: "\uE823");
        menu.Add(pro ? "Peek at the whole taskbar" : "Peek at the whole taskbar  (Pro)", app.Peek, symbol: "\uE7B3");
        menu.Separator();

        // Only one of Pause and Resume appears, whichever is the opposite of the current state.
        if (s.Paused) menu.Add("Resume TaskNest", () => app.SetPaused(false), symbol: "\uE768");
        else menu.Add("Pause (Windows taskbar for now)", () => app.SetPaused(true), symbol: "\uE769");

        var active = app.ActiveProfile;
        if (active is not null)
            menu.Add("Profile on: " + active.Describe(), () => app.OpenSettings(page: "profiles"), symbol: "\uE81C");

        menu.Separator();
        menu.Add("Exit (puts the taskbar back)", app.Exit, symbol: "\uE711");

        // The menu opens at the current cursor position and is owned by the app's message window.
        N.GetCursorPos(out var p);
        menu.Show(app.MessageHandle, p.X, p.Y);
    }
}
