/*
 * Holds a context menu as a tree of entries and shows it either through the WPF glass menu or as a
 * classic Win32 popup. Callers fill the tree with Add, Sub, Separator and Append; Add, Append and
 * Separator return the same menu for chaining, while Sub returns the new child for the caller to
 * fill. On the classic path Show calls Build, which turns the tree into HMENUs and maps each
 * command's numeric id to its Action, so the id the user picks can be run after the menu closes.
 * FollowSystemTheme sets the process app mode so classic menus draw dark or light.
 */
using static TaskNest.Shell.Native;

namespace TaskNest.Shell;

/// <summary>
/// Thin wrapper over core Win32 HMENU.
/// </summary>
internal sealed class NativeMenu
{
    /// <summary>
    /// A null Text marks a separator and a non-null Sub marks a submenu; any other entry is a
    /// command whose Action runs when it is chosen.
    /// </summary>
    internal sealed record Entry(
        string? Text, Action? Action, NativeMenu? Sub,
        bool Checked, bool Enabled, bool Radio, bool Default, string? Glyph = null);

    private readonly List<Entry> _entries = new();

    public int Count => _entries.Count;
    public IReadOnlyList<Entry> Entries => _entries;

    /// <summary>
    /// Escapes menu text. Double '&' to show a literal ampersand; odd counts
    /// will instead swallow one character as a hotkey underline.
    /// </summary>
    public static string Literal(string text) => text.Replace("&", "&&");

    public NativeMenu Add(string text, Action action, bool check = false, bool enabled = true,
                          bool radio = false, bool isDefault = false,
                          string? symbol = null)
    {
        _entries.Add(new Entry(text, action, null, check, enabled, radio, isDefault, symbol));
        return this;
    }

    public NativeMenu Sub(string text, bool enabled = true, string? symbol = null)
    {
        var m = new NativeMenu();
        _entries.Add(new Entry(text, null, m, false, enabled, false, false, symbol));
        return m;
    }

    public NativeMenu Append(Entry entry)
    {
        _entries.Add(entry);
        return this;
    }

    public NativeMenu Separator()
    {
        // Collapse runs and leading dividers; a trailing one is dropped in Build.
        if (_entries.Count > 0 && _entries[^1].Text != null) _entries.Add(new Entry(null, null, null, false, true, false, false));
        return this;
    }

    /// <summary>
    /// Walks the entries in order and recurses into each submenu with a fresh popup menu, sharing
    /// nextId and actions so ids stay unique across the whole tree. Starting at 1, two commands
    /// followed by a submenu holding one command get ids 1, 2 and 3. Returns the handle it was
    /// given.
    /// </summary>
    public nint Build(nint menu, ref int nextId, Dictionary<int, Action> actions)
    {
        var entries = _entries.Count > 0 && _entries[^1].Text == null ? _entries.Take(_entries.Count - 1) : _entries;
        foreach (var e in entries)
        {
            if (e.Text == null)
            {
                AppendMenu(menu, MF_SEPARATOR, IntPtr.Zero, null);
            }
            else if (e.Sub != null)
            {
                var sub = e.Sub.Build(CreatePopupMenu(), ref nextId, actions);
                // A submenu is greyed when it is disabled or has no entries, so an empty popup
                // cannot be opened.
                AppendMenu(menu, MF_POPUP | (e.Enabled && e.Sub.Count > 0 ? 0 : MF_GRAYED), sub, e.Text);
            }
            else
            {
                // Show starts ids at 1 because TrackPopupMenuEx with TPM_RETURNCMD returns 0 when
                // nothing is chosen.
                var id = nextId++;
                actions[id] = e.Action!;
                uint flags = MF_STRING
                    | (e.Checked ? MF_CHECKED : 0)
                    | (!e.Enabled ? MF_GRAYED : 0)
                    | (e.Radio ? MFT_RADIOCHECK : 0);
                AppendMenu(menu, flags, (nint)id, e.Text);
                if (e.Default) SetMenuDefaultItem(menu, (uint)id, 0);
            }
        }
        return menu;
    }

    /// <summary>
    /// Shows as our glass window and waits until it closes, so the caller's
    /// code after the call runs once the user is done — the same contract as
    /// TrackPopupMenuEx.
    /// </summary>
    public void Show(nint owner, int x, int y)
    {
        // Classic USER menu is used for High Contrast, where a custom surface
        // would ignore the system palette, and when no WPF application is running.
        if (!SystemTheme.HighContrast && System.Windows.Application.Current is not null)
        {
            UI.GlassMenu.ShowAndWait(this, x, y);
            return;
        }

        FollowSystemTheme();
        var actions = new Dictionary<int, Action>();
        var nextId = 1;
        var menu = Build(CreatePopupMenu(), ref nextId, actions);
        try
        {
            SetForegroundWindow(owner);   // required for the menu to close when clicking elsewhere
            var id = TrackPopupMenuEx(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON,
                                      x, y, owner, IntPtr.Zero);
            PostMessage(owner, WM_NULL, IntPtr.Zero, IntPtr.Zero); // flush the menu's queued messages
            // The action runs after tracking has ended. DestroyMenu in the finally block also
            // frees the submenus that Build attached, and it runs even if the action throws.
            if (id > 0 && actions.TryGetValue(id, out var action)) action();
        }
        finally { DestroyMenu(menu); }
    }

    /// <summary>
    /// Classic context menus follow the process-wide app mode, so it is forced
    /// to dark or light to match the apps theme.
    /// </summary>
    private const int AppModeForceDark = 2, AppModeForceLight = 3;

    /// <summary>
    /// Follows the apps setting (Dark), not TaskbarDark.
    /// </summary>
    public static void FollowSystemTheme()
    {
        try
        {
            Native.SetPreferredAppMode(SystemTheme.Dark ? AppModeForceDark : AppModeForceLight);
            Native.FlushMenuThemes();
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException)
        {
            // SetPreferredAppMode/FlushMenuThemes are undocumented and missing on older Windows.
        }
    }
}
