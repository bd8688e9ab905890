/*
 * Keeps every taskbar styled to the current settings by running a reconcile pass every 250 ms, and
 * whenever a shell, display, theme or power event queues one. Each pass finds monitors and
 * taskbars, resolves a look per bar and turns it into a plan. The styler applies the plan, an
 * optional backdrop window draws corners and shadow, and auto-hide is managed last. All state
 * lives on the dispatcher thread, so events from elsewhere are marshalled with BeginInvoke before
 * touching it. Start must run first: it loads config and licence and creates the hidden message
 * window for hotkeys and shell broadcasts, and only then are passes allowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using TaskNest.Core;
using TaskNest.Shell;
using TaskNest.UI;
using static TaskNest.Shell.Native;

namespace TaskNest;

/// <summary>
/// The application: it watches the shell, works out how the taskbar should look, and keeps it that
/// way. Everything reports back on the dispatcher thread, and anything Explorer resets is applied again.
/// </summary>
internal sealed class TaskNestApp
{
    /// <summary>How long a peek lasts.</summary>
    private static readonly TimeSpan PeekLength = TimeSpan.FromSeconds(3.5);

    /// <summary>
    /// Ids handed to RegisterHotKey and echoed back in WM_HOTKEY's wParam; each must be distinct so
    /// OnHotkey can tell which shortcut fired.
    /// </summary>
    private const int PauseHotkeyId = 1;
    private const int PeekHotkeyId = 2;
    private const int TrayHotkeyId = 3;

    private const int WM_DPICHANGED = 0x02E0;
    private const int WM_POWERBROADCAST = 0x0218;

    private readonly Dispatcher _ui;
    /// <summary>
    /// Drives the regular pass; at 250 ms, the tick counts used in ReconcileNow become rough times,
    /// such as 20 ticks for about 5 seconds.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// One-shot debounce: SaveSoon restarts it and its tick stops it before saving, so a burst of
    /// changes writes the config once, 400 ms after the last one.
    /// </summary>
    private readonly DispatcherTimer _saveTimer;

    private HwndSource? _messages;
    private TrayIcon? _tray;
    private ShellEvents? _events;
    private uint _taskbarCreated;
    /// <summary>
    /// True while a pass is waiting in the dispatcher queue, so a burst of events coalesces into
    /// one pass.
    /// </summary>
    private bool _reconcileQueued;
    private bool _exiting;
    /// <summary>
    /// Set by Start; until then passes and queued requests are dropped, because config, licence and
    /// message window are not ready.
    /// </summary>
    private bool _started;

    /// <summary>
    /// Counts passes, queued ones included, and paces the slower chores in ReconcileNow.
    /// </summary>
    private int _tick;
    private readonly TaskbarStyler _styler = new();
    /// <summary>
    /// One backdrop per taskbar handle, created only when a bar needs drawn corners or a shadow,
    /// and closed when that taskbar disappears.
    /// </summary>
    private readonly Dictionary<nint, Backdrop> _backdrops = new();
    /// <summary>
    /// Last on-screen colour per taskbar, stamped with when it was read and whether the taskbar
    /// theme was dark, so a theme flip makes the entry stale.
    /// </summary>
    private readonly Dictionary<nint, (Color Colour, DateTime At, bool Dark)> _colours = new();
    private readonly LayoutReader _layouts = new();

    private List<MonitorInfo> _monitors = [];
    private List<Taskbar> _bars = [];
    private string _fingerprint = "";
    private Conditions _conditions = Conditions.None;
    private DateTime _conditionsAt = DateTime.MinValue;
    private DateTime _appsAt = DateTime.MinValue;
    /// <summary>
    /// Deadline of the current peek; MinValue means no peek.
    /// </summary>
    private DateTime _peekUntil = DateTime.MinValue;
    /// <summary>
    /// The window that had the foreground before a peek took it; nonzero only while a peek holds
    /// focus, and cleared by EndPeek.
    /// </summary>
    private nint _beforePeek;
    /// <summary>
    /// Last computed auto-hide wish, where null means leave it to Windows, plus when it last
    /// changed; together they debounce ManageAutoHide.
    /// </summary>
    private bool? _autoHideWanted;
    private DateTime _autoHideSince = DateTime.MinValue;

    public TaskNestApp(Dispatcher ui)
    {
        _ui = ui;

        _timer = new DispatcherTimer(DispatcherPriority.Background, ui) { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += (_, _) => Reconcile();

        _saveTimer = new DispatcherTimer(DispatcherPriority.Background, ui) { Interval = TimeSpan.FromMilliseconds(400) };
        _saveTimer.Tick += (_, _) =>
        {
            _saveTimer.Stop();
            SaveNow();
        };

        // Layout changes can arrive off the dispatcher thread, so they are marshalled before a
        // pass is queued.
        _layouts.Changed += _ => _ui.BeginInvoke(QueueReconcile);
    }

    public AppConfig Config { get; private set; } = new();
    public Settings Settings => Config.Settings;
    public List<string> HotkeyProblems { get; } = [];

    /// <summary>The handle Windows delivers hotkeys and device changes to. Zero when there is no message loop.</summary>
    public nint MessageHandle => _messages?.Handle ?? 0;

    /// <summary>
    /// Filled on first use when empty; a pass or a display change resets it to empty to force a
    /// fresh read.
    /// </summary>
    public IReadOnlyList<MonitorInfo> Monitors => _monitors is { Count: > 0 } ? _monitors : _monitors = Taskbars.Monitors();
    public IReadOnlyList<Taskbar> Bars => _bars;
    public string Fingerprint => _fingerprint;
    public Profile? ActiveProfile => _activeProfile;
    /// <summary>
    /// Pro needs both the paid edition and a licence that is Licensed or in Trial, so an Expired
    /// licence turns the Pro features off.
    /// </summary>
    public bool Pro => Licence.Paid && Licence.Current is Licence.State.Licensed or Licence.State.Trial;

    public void Start(string[] args)
    {
        // Loaded before the licence and the message window, because hotkeys, startup and the first
        // pass all read Settings.
        Config = ConfigStore.Load(AppEnv.DataFolder);
        InitLicence();
        // Must come before TrayIcon and RegisterHotkeys, which need the message window's handle.
        CreateMessageWindow();

        _tray = new TrayIcon(this);
        // ShellEvents may call QueueReconcile at once; those calls are ignored until _started is
        // set below.
        _events = new ShellEvents(QueueReconcile, TaskbarMoved);

        RegisterHotkeys();
        if (!AppEnv.Sandbox && Installer.IsInstalled)
        {
            Integration.SetStartup(Settings.StartWithWindows, Installer.InstalledExe);
        }

        // Reconcile returns early until this flag is set, so the first pass runs synchronously
        // here and the timer takes over afterwards.
        _started = true;
        Reconcile();
        _timer.Start();

        Log.Write($"started: {_bars.Count} taskbar(s), edition {(Licence.Paid ? "paid" : "free")}, licence {Licence.Current}");

        // With --pause, SetPaused(true) runs another pass that hands every taskbar back to
        // Windows' own drawing, and shows its own toast.
        var pausedAtStart = Settings.Paused;
        if (args.Contains("--pause"))
        {
            SetPaused(true);
        }

        if (args.Contains("--settings"))
        {
            OpenSettings(args.SkipWhile(a => a != "--page").Skip(1).FirstOrDefault());
        }
        else if (!Settings.TourShown && !AppEnv.OffScreen)
        {
            // Marked shown and queued for saving before the tour opens, so it appears only once;
            // ApplicationIdle lets startup finish first.
            Settings.TourShown = true;
            SaveSoon();
            _ui.BeginInvoke(DispatcherPriority.ApplicationIdle, () => TourWindow.Open(this));
        }

        if (pausedAtStart)
        {
            Toast("TaskNest is paused, so your taskbar looks as Windows draws it.", "Resume",
                  () => SetPaused(false), "\uE769");
        }

        AnnounceTrialEnded();
        CheckForUpdateSoon();
    }

    /// <summary>Obey a command from a second launch, or from a shortcut or protocol link.</summary>
    public void HandleCommand(string[] args)
    {
        // Commands are checked in this order and the first match wins; --restore is treated
        // exactly like --pause.
        if (args.Contains("--exit"))
        {
            Exit();
            return;
        }
        if (args.Contains("--restore") || args.Contains("--pause"))
        {
            SetPaused(true);
            return;
        }
        if (args.Contains("--resume"))
        {
            SetPaused(false);
            return;
        }
        if (args.Contains("--peek"))
        {
            Peek();
            return;
        }
        // Anything else opens settings at the page named after --page, so ["--page", "licence"]
        // gives "licence"; without --page the page is null.
        OpenSettings(args.SkipWhile(a => a != "--page").Skip(1).FirstOrDefault());
    }

    public void Exit()
    {
        // A second call, such as from both the tray and a second launch, does nothing.
        if (_exiting)
        {
            return;
        }
        _exiting = true;

        // The timer stops first so no pass restyles the taskbars after they are restored below.
        _timer.Stop();
        SaveNow();
        RestoreTaskbars();

        // Unregistering needs the message handle, so it runs before anything is disposed.
        foreach (var id in new[] { PauseHotkeyId, PeekHotkeyId, TrayHotkeyId })
        {
            UnregisterHotKey(MessageHandle, id);
        }

        _events?.Dispose();
        _layouts.Dispose();
        _tray?.Dispose();
        foreach (var backdrop in _backdrops.Values)
        {
            backdrop.Close();
        }
        _backdrops.Clear();

        Log.Write("exit");
        Application.Current.Shutdown();
    }

    /// <summary>Put everything back exactly as Windows drew it. Also run from the crash handlers.</summary>
    public void RestoreTaskbars()
    {
        try
        {
            _styler.RestoreAll();
            foreach (var backdrop in _backdrops.Values)
            {
                backdrop.Clear();
            }

            // The auto-hide value saved before the app first changed it is written back and
            // forgotten, then saved at once so a later start does not restore it again.
            if (Config.OriginalAutoHide is { } original)
            {
                WindowsState.AutoHide = original;
                Config.OriginalAutoHide = null;
                SaveNow();
            }
        }
        catch (Exception ex)
        {
            Log.Write("restore", ex);
        }
    }

    private void CreateMessageWindow()
    {
        // A zero-sized window placed far off screen exists only to receive messages: hotkeys, tray
        // callbacks and system broadcasts.
        var parameters = new HwndSourceParameters("TaskNest")
        {
            WindowStyle = unchecked((int)0x80000000),
            Width = 0,
            Height = 0,
            PositionX = -32000,
            PositionY = -32000,
        };
        _messages = new HwndSource(parameters);
        _messages.AddHook(WndProc);
        // Explorer broadcasts this registered message when it starts, which is how a restart is
        // noticed.
        _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Tray messages come first, and anything the tray consumes goes no further.
        if (_tray?.HandleMessage(msg, wParam, lParam) == true)
        {
            handled = true;
            return 0;
        }

        // RegisterWindowMessage returns 0 on failure; without the second test a zero message would
        // be taken for an Explorer restart.
        if (msg == _taskbarCreated && _taskbarCreated != 0)
        {
            ExplorerRestarted();
            return 0;
        }

        switch (msg)
        {
            case WM_HOTKEY:
                OnHotkey((int)wParam);
                handled = true;
                break;

            case WM_DISPLAYCHANGE:
            case WM_DPICHANGED:
                // Emptying the list makes the next pass read monitors again, and colours are
                // dropped because sizes and positions changed; the layout re-read waits at
                // Background priority for the change to settle.
                _monitors = [];
                _colours.Clear();
                _ui.BeginInvoke(DispatcherPriority.Background, () =>
                {
                    _layouts.ReadSoon();
                    QueueReconcile();
                });
                break;

            case WM_SETTINGCHANGE:
            case WM_THEMECHANGED:
                _colours.Clear();
                QueueReconcile();
                break;

            case WM_POWERBROADCAST:
                // Resetting the stamp makes the next pass re-read conditions such as running on
                // battery, instead of waiting out the 900 ms throttle.
                _conditionsAt = DateTime.MinValue;
                QueueReconcile();
                break;
        }
        // handled stays false for everything except tray messages and hotkeys, so WPF's default
        // handling still sees the broadcasts.
        return 0;
    }

    private void ExplorerRestarted()
    {
        Log.Write("Explorer restarted");
        // The new Explorer's taskbars carry none of the applied styling, so the recorded state is
        // forgotten rather than restored onto windows that no longer exist.
        _styler.Forget();
        foreach (var backdrop in _backdrops.Values)
        {
            backdrop.Clear();
        }
        _colours.Clear();
        _tray?.Recreate();
        _events?.WatchExplorer(); // the old event source is gone
        // Taskbars take another moment to appear.
        var later = new DispatcherTimer(DispatcherPriority.Background, _ui) { Interval = TimeSpan.FromMilliseconds(1500) };
        // One-shot: the timer stops on its first tick, 1.5 s later, then re-reads layouts and
        // queues a pass.
        later.Tick += (_, _) =>
        {
            later.Stop();
            _layouts.ReadSoon();
            QueueReconcile();
        };
        later.Start();
    }

    private void TaskbarMoved(nint hwnd)
    {
        // Keeps a backdrop glued to its taskbar as it moves, without waiting for the next pass;
        // bars without a backdrop are ignored.
        if (_backdrops.TryGetValue(hwnd, out var backdrop)
            && GetWindowRect(hwnd, out var rect))
        {
            backdrop.Follow(Taskbars.Rect(rect));
        }
    }

    public void QueueReconcile()
    {
        // Dropped if a pass is already queued, or before Start has finished.
        if (_reconcileQueued || !_started)
        {
            return;
        }
        _reconcileQueued = true;
        _ui.BeginInvoke(DispatcherPriority.Normal, () =>
        {
            // Cleared before the pass runs, so an event raised during the pass queues a fresh one
            // instead of being lost.
            _reconcileQueued = false;
            Reconcile();
        });
    }

    /// <summary>One pass: work out how every taskbar should look and make it so, undoing anything Explorer resets.</summary>
    private void Reconcile()
    {
        // Exceptions are logged, not thrown, so one failing pass cannot stop the timer or break
        // the dispatcher.
        if (_exiting || !_started)
        {
            return;
        }
        try
        {
            ReconcileNow();
        }
        catch (Exception ex)
        {
            Log.Write("reconcile", ex);
        }
    }

    private void ReconcileNow()
    {
        _tick++;
        // Monitors are re-read about every 5 seconds (20 ticks at 250 ms), or at once after a
        // display change emptied the list; taskbars are found again on every pass.
        if (_monitors.Count == 0 || _tick % 20 == 0)
        {
            _monitors = Taskbars.Monitors();
        }
        _fingerprint = Displays.Fingerprint(_monitors);
        _bars = Taskbars.Find(_monitors);

        var settings = Settings;
        var pro = Pro;
        UpdateConditions(settings, pro);
        // Without Pro no profile applies, and UpdateConditions has already cleared the conditions
        // in that case.
        _activeProfile = pro ? Profiles.Active(settings.Profiles, _conditions) : null;

        var maximisedOn = WindowsState.MaximisedMonitor();
        var switching = settings.RestoreOnTaskSwitch && WindowsState.TaskSwitcherOpen();
        var highContrast = settings.PauseInHighContrast && SystemTheme.HighContrast;
        var peeking = DateTime.Now < _peekUntil;
        // A peek whose deadline has passed hands focus back on the first pass after it ends, and
        // only then.
        if (!peeking && _beforePeek != 0)
        {
            EndPeek();
        }

        // Starts true while the settings window is open, and becomes true if any bar uses a
        // floating shape.
        var floating = SettingsWindow.IsOpen;
        var plans = new List<(Taskbar Bar, BarLook Look, BarPlan Plan)>();
        foreach (var bar in _bars)
        {
            // Reasons to draw a bar as Windows does, in fixed priority: paused, high contrast,
            // peeking, task switcher, then a maximised window on this bar's own monitor; paused
            // and peeking together give Paused.
            var reason = settings.Paused ? Override.Paused
                       : highContrast ? Override.HighContrast
                       : peeking ? Override.Peeking
                       : switching ? Override.Switching
                       : (settings.RestoreWhenMaximised && maximisedOn == bar.Monitor.Device) ? Override.Maximised
                       : Override.None;

            var look = LookResolver.Resolve(settings, _fingerprint, bar.Monitor.Device, bar.Primary, pro, _activeProfile, reason);
            if (!bar.Horizontal)
            {
                look = new BarLook { Shape = BarShape.Windows }; // a vertical taskbar stays as Windows draws it
            }
            // Dock and Edge always count as floating; Island counts only away from the primary
            // taskbar.
            floating |= look.Shape is BarShape.Dock or BarShape.Edge || (look.Shape == BarShape.Island && !bar.Primary);
            // Every plan is built before any is applied, so all layouts are read before styling
            // changes them.
            plans.Add((bar, look, Plan(look, _layouts.Layout(bar))));
        }
        // Each taskbar's layout is read from that taskbar itself.
        _layouts.Watch(_bars.Select(b => b.Hwnd), floating);

        foreach (var (bar, look, plan) in plans)
        {
            _styler.Apply(bar.Hwnd, plan);
            UpdateBackdrop(bar, look, plan);
        }

        // Taskbars that vanished, such as on an unplugged display, lose their backdrop and
        // styling; ToList copies the keys so the dictionary can change inside the loop.
        foreach (var handle in _backdrops.Keys.Where(h => _bars.All(b => b.Hwnd != h)).ToList())
        {
            _backdrops[handle].Close();
            _backdrops.Remove(handle);
            _styler.Restore(handle);
        }

        // Passes true every eighth tick, about every 2 seconds; backdrops are pushed behind their
        // taskbars every fourth tick, about once a second.
        _styler.Keep(_tick % 8 == 0);
        if (_tick % 4 == 0)
        {
            foreach (var backdrop in _backdrops.Values)
            {
                backdrop.KeepBehind();
            }
        }

        ManageAutoHide(settings, pro, maximisedOn is not null);
    }

    private void UpdateConditions(Settings settings, bool pro)
    {
        // Conditions matter only to enabled profiles, which need Pro; otherwise they are cleared
        // and nothing is probed.
        if (!pro || settings.Profiles.Count(p => p.Enabled) == 0)
        {
            _conditions = Conditions.None;
            return;
        }
        // Reads are throttled to one per 900 ms, however often passes run.
        if ((DateTime.Now - _conditionsAt).TotalMilliseconds < 900)
        {
            return;
        }
        _conditionsAt = DateTime.Now;
        var (fullscreen, presenting) = WindowsState.Busy();
        // Between app scans the last list is kept, so only the cheap conditions refresh each time.
        var apps = _conditions.RunningApps;
        // The app list is the only condition that costs anything, so it is asked for rarely.
        if (Profiles.WatchesApps(settings.Profiles) && (DateTime.Now - _appsAt).TotalSeconds >= 3)
        {
            _appsAt = DateTime.Now;
            apps = WindowsState.RunningApps();
        }
        _conditions = new Conditions(fullscreen, presenting, WindowsState.OnBattery(), apps);
    }

    private Profile? _activeProfile;

    private BarPlan Plan(BarLook look, TaskbarLayout layout)
    {
        // See-through surfaces map Opacity percent onto 0-255, so 60 gives round(153.0) = 153;
        // every other surface stays fully opaque.
        var cells = Shapes.Compute(look, layout);
        var alpha = look.Surface == Surface.SeeThrough
            ? (byte)Math.Round(255 * look.Opacity / 100.0)
            : (byte)255;

        // Only Frosted and Tint surfaces get an accent policy; Frosted picks a dark or light grey
        // by theme, and Tint uses the accent colour or the parsed colour with its top byte masked
        // off.
        AccentPolicy? accent = null;
        if (look.Surface is Surface.Frosted or Surface.Tint)
        {
            var tint = look.Surface == Surface.Frosted
                ? (SystemTheme.TaskbarDark ? 0x202020 : 0xF3F3F3)
                : (look.Tint == "accent" ? SystemTheme.Accent : (int)(Colours.Parse(look.Tint) ?? 0xFF808080u) & 0xFFFFFF);
            // A tint at 0% strength would be no different to the blur itself, so it gets a visible floor.
            var strength = look.Surface == Surface.Tint ? Math.Max(look.TintStrength, 10) : look.TintStrength;
            // Strength in the top byte, clamped to 1-255, then the tint with red and blue swapped;
            // tint 0x3366CC at strength 40 gives alpha 102 (0x66) and 0x66CC6633, and the Tint
            // floor of 10 gives at least 26.
            var gradient = (byte)Math.Clamp((int)Math.Round(255 * strength / 100.0), 1, 255) << 24
                         | (tint & 0xFF) << 16 | (tint >> 8 & 0xFF) << 8 | tint >> 16 & 0xFF;
            accent = new AccentPolicy { AccentState = ACCENT_ENABLE_ACRYLICBLURBEHIND, AccentFlags = 2, GradientColor = gradient };
        }

        // The accent blur already rounds its own corners, so no curve is drawn over it.
        var rounding = cells.Count > 0 && accent is null && (look.SmoothCorners || look.Shadow);
        // Corners are drawn only for a non-empty plan without an accent and with SmoothCorners on;
        // Shadow alone leaves this flag false.
        return new BarPlan(cells, alpha, accent, rounding && look.SmoothCorners);
    }

    private void UpdateBackdrop(Taskbar bar, BarLook look, BarPlan plan)
    {
        // A backdrop is wanted only when there are segments to frame, no accent blur, corners or a
        // shadow are asked for, the bar is visible and the app is drawing on screen.
        var wanted = plan.Segments.Count > 0 && plan.Accent is null && (look.SmoothCorners || look.Shadow) && !bar.Hidden && !AppEnv.OffScreen;
        if (!_backdrops.TryGetValue(bar.Hwnd, out var backdrop))
        {
            if (!wanted)
            {
                return;
            }
            // Created on first need; when no longer wanted it is cleared rather than closed, so it
            // can be reused.
            _backdrops[bar.Hwnd] = backdrop = new Backdrop();
        }

        if (!wanted)
        {
            backdrop.Clear();
            return;
        }

        // The corners and the shadow are drawn in the taskbar's own colour.
        var colour = look.SmoothCorners || look.Shadow ? (Color?)TaskbarColour(bar, plan) : null;
        // Shadow strength maps from 0.15 at 0 to 0.70 at 100, so 50 gives 0.15 + 0.275 = 0.425.
        var shadow = look.Shadow ? 0.15 + 0.55 * look.ShadowStrength / 100 : 0;
        backdrop.Draw(bar.Hwnd, bar.Bounds, plan.Segments, colour, plan.Alpha / 255.0, shadow);
    }

    /// <summary>
    /// The colour Windows is drawing behind the rounded corners, so they look like one taskbar.
    /// Read from the pixels on screen, at most every twenty seconds, and falling back to the
    /// theme's colour while it cannot be read.
    /// </summary>
    private Color TaskbarColour(Taskbar bar, BarPlan plan)
    {
        var dark = SystemTheme.TaskbarDark;
        // A cached reading counts only if it was taken under the same dark or light taskbar theme.
        var cached = _colours.TryGetValue(bar.Hwnd, out var hit) && hit.Dark == dark;

        // Ask the screen only when the taskbar is opaque and showing, and the last reading is missing or old.
        if (plan.Alpha == 255 && plan.Accent is null && !bar.Hidden
            && (!cached || (DateTime.Now - hit.At).TotalSeconds is > 20))
        {
            // Pixels are read only from an opaque, accent-free surface, so the screen shows
            // Windows' own colour rather than what lies behind; a failed read falls back to the
            // cache.
            if (ReadColour(bar, plan) is { } read)
            {
                _colours[bar.Hwnd] = (read, DateTime.Now, dark);
                return read;
            }
        }
        if (cached)
        {
            return hit.Colour;
        }

        // First contact: a reasonable guess, to be replaced the moment the pixels can be read.
        return dark ? Color.FromRgb(31, 31, 31) : Color.FromRgb(238, 238, 238);
    }

    private static Color? ReadColour(Taskbar bar, BarPlan plan)
    {
        // Samples along the widest segment, so Segments must not be empty or First throws.
        var cell = plan.Segments.OrderByDescending(s => s.Rect.Width).First();
        var r = cell.Rect;
        // GetDC(0) gives the whole screen's device context; the finally releases it even if
        // sampling throws.
        var dc = GetDC(0);
        try
        {
            var counts = new Dictionary<uint, int>();
            var y = bar.Bounds.Y + r.Y + 3; // a line where Windows is drawing, not a rounded corner or the task icons
            // Five points from 12 to 88 percent of the width, keeping clear of both ends.
            foreach (var t in new[] { 0.12, 0.3, 0.5, 0.7, 0.88 })
            {
                var x = bar.Bounds.X + r.X + (int)(r.Width * t);
                var bgr = GetPixel(dc, x, y);
                // GetPixel returns CLR_INVALID (0xFFFFFFFF) for a point it can't read, so those
                // readings are not counted.
                if (bgr != 0xFFFFFFFF)
                {
                    counts[bgr] = counts.GetValueOrDefault(bgr) + 1;
                }
            }
            if (counts.Count == 0)
            {
                return null;
            }
            // The most frequent value wins: readings A, A, B, C and one invalid give A with two
            // votes, while five different values give null; GetPixel keeps red in the low byte and
            // blue in the third.
            var (pixel, n) = counts.MaxBy(p => p.Value);
            // At least two agreeing readings out of five are taken as the surface.
            return n < 2 ? null : Color.FromRgb((byte)(pixel & 0xFF), (byte)(pixel >> 8 & 0xFF), (byte)(pixel >> 16 & 0xFF));
        }
        finally
        {
            ReleaseDC(0, dc);
        }
    }

    /// <summary>Hides the taskbar as the settings ask, and gives back Windows' own choice when that ends.</summary>
    private void ManageAutoHide(Settings settings, bool pro, bool somethingMaximised)
    {
        // Without Pro, WhenMaximised is downgraded to Windows.
        var mode = settings.AutoHide;
        if (mode == AutoHideMode.WhenMaximised && !pro)
        {
            mode = AutoHideMode.Windows;
        }
        // null, meaning leave auto-hide to Windows, when paused or the mode is Windows; otherwise true
        // for Always, or whenever some monitor shows a maximised window.
        bool? wanted = !settings.Paused && mode != AutoHideMode.Windows
            ? mode == AutoHideMode.Always || somethingMaximised
            : null;

        if (wanted != _autoHideWanted)
        {
            _autoHideWanted = wanted;
            _autoHideSince = DateTime.Now;
        }
        // The wish must hold steady for 600 ms before it is written, so a window maximising and
        // restoring quickly doesn't flip the system setting.
        if ((DateTime.Now - _autoHideSince).TotalMilliseconds < 600)
        {
            return;
        }

        // Handing back: the user's own value is restored once and then forgotten.
        if (wanted is null)
        {
            if (Config.OriginalAutoHide is { } original)
            {
                WindowsState.AutoHide = original;
                Config.OriginalAutoHide = null;
                SaveSoon();
            }
            return;
        }
        // The user's value is captured only before the first change, so later writes never
        // overwrite the original.
        if (Config.OriginalAutoHide is null)
        {
            Config.OriginalAutoHide = WindowsState.AutoHide;
            SaveSoon();
        }
        // Written on every pass once the wish has settled, which puts back any change made
        // elsewhere.
        WindowsState.AutoHide = wanted.Value;
    }

    /// <summary>Pause applies at once.</summary>
    public void SetPaused(bool paused)
    {
        // Asking for the current state does nothing, so no toast appears.
        if (Settings.Paused == paused)
        {
            return;
        }
        Settings.Paused = paused;
        SaveSoon();
        // Runs a pass directly rather than queueing one, so the change shows at once.
        Reconcile();
        _tray?.Update();
        SettingsWindow.Instance?.Reload();
        Toast(paused
            ? "Paused: your taskbar is back to how Windows draws it. Press the shortcut again, or use the tray menu, to resume."
            : "TaskNest is styling your taskbar again.",
            paused ? "Resume" : null, paused ? () => SetPaused(false) : null,
            paused ? "\uE769" : "\uE768");
    }

    /// <summary>Reveal a hidden taskbar for a few seconds so everything is at hand. Pro.</summary>
    public void Peek()
    {
        if (!Pro)
        {
            Toast("Peek is part of TaskNest Pro.", "See Pro", () => OpenSettings("licence"), "\uE7B3");
            return;
        }
        // fresh is true when no peek is running; a repeated press only pushes the deadline to 3.5
        // s from now.
        var fresh = DateTime.Now >= _peekUntil;
        _peekUntil = DateTime.Now + PeekLength;

        // A hidden taskbar is revealed by bringing the primary taskbar to the foreground; the
        // window that was in front gets the focus back when the peek ends.
        if (fresh && WindowsState.AutoHide)
        {
            if (_bars.FirstOrDefault(b => b.Primary) is { } primary)
            {
                _beforePeek = GetForegroundWindow();
                WindowsState.ForceForeground(primary.Hwnd);
            }
        }
        // The pass sees the deadline and draws every bar with the Peeking override.
        Reconcile();
    }

    private void EndPeek()
    {
        var before = _beforePeek;
        // Cleared first so focus is handed back at most once per peek.
        _beforePeek = 0;
        // Focus returns only if the old window still exists, no task switcher is open and a
        // taskbar still holds the foreground, so a window the user picked during the peek keeps
        // focus.
        if (before is not 0 && IsWindow(before) && !WindowsState.TaskSwitcherOpen()
            && ClassName(GetForegroundWindow()) is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd")
        {
            WindowsState.ForceForeground(before);
        }
    }

    public void ToggleTray()
    {
        // The new state comes from the main look and is copied, not toggled, onto each per-display
        // look, so they all end up the same.
        var on = !Settings.Look.ShowTray;
        Settings.Look.ShowTray = on;
        // A per-display look follows the shortcut too, or that display would ignore it.
        foreach (var look in Settings.MonitorLooks.Values)
        {
            look.ShowTray = on;
        }
        SaveSoon();
        Reconcile();
        SettingsWindow.Instance?.Reload();
        // Only the main look's shape decides which message appears.
        switch (Settings.Look.Shape)
        {
            case BarShape.Dock or BarShape.Island or BarShape.Edge:
                Toast(on ? "The tray and clock are showing." : "The tray and clock are hidden. Press the shortcut again to bring them back.",
                      glyph: "\uE7E8");
                break;
            default:
                Toast("The tray island only applies to the Dock, Island and Edge styles.",
                      glyph: "\uE946");
                break;
        }
    }

    public void ApplySettings(Settings settings)
    {
        // Compared with the current settings before they are replaced, so only changed hotkeys and
        // startup are applied again.
        var hotkeys = settings.PauseHotkey != Settings.PauseHotkey || settings.PeekHotkey != Settings.PeekHotkey
            || settings.TrayHotkey != Settings.TrayHotkey;
        var startup = settings.StartWithWindows != Settings.StartWithWindows;

        // The tidied copy replaces the settings and is written straight away, not debounced.
        Config.Settings = settings.Tidy();
        SaveNow();

        if (hotkeys)
        {
            RegisterHotkeys();
        }
        if (startup && !AppEnv.Sandbox)
        {
            // Startup points at the installed copy when there is one, otherwise at the running
            // exe.
            Integration.SetStartup(Settings.StartWithWindows, Installer.IsInstalled ? Installer.InstalledExe : Installer.ExePath);
        }
        // Colours and layouts are dropped so the pass below reads them afresh under the new look.
        _colours.Clear();
        _layouts.ReadSoon();
        Reconcile();
        _tray?.Update();
    }

    /// <summary>Choose a style, carrying the surface, opacity and corner settings across to it.</summary>
    public void SetShape(BarShape shape)
    {
        if (Features.IsProShape(shape) && !Pro)
        {
            Toast($"The {shape} style is part of TaskNest Pro.", "See Pro", () => OpenSettings("licence"), "\uE7B3");
            return;
        }

        // The preset brings the shape's own defaults, then the surface, opacity, tint, corner and
        // shadow fields are copied over from the old look.
        var look = BarLook.Preset(shape);
        var old = Settings.Look;
        look.Surface = old.Surface;
        look.Opacity = old.Opacity;
        look.Tint = old.Tint;
        look.TintStrength = old.TintStrength;
        look.SmoothCorners = old.SmoothCorners;
        look.Shadow = old.Shadow;
        look.ShadowStrength = old.ShadowStrength;
        Settings.Look = look;

        if (Settings.Paused)
        {
            Settings.Paused = false; // choosing a style is how you choose to be styled again
        }
        SaveSoon();
        Reconcile();
        SettingsWindow.Instance?.Reload();
    }

    private void RegisterHotkeys()
    {
        // Rebuilt on each call, so the list only holds problems from the latest registration.
        HotkeyProblems.Clear();
        var window = MessageHandle;
        (int Id, string Value, string Label)[] bindings =
        [
            (PauseHotkeyId, Settings.PauseHotkey, "Pause"),
            (PeekHotkeyId, Settings.PeekHotkey, "Peek"),
            (TrayHotkeyId, Settings.TrayHotkey, "Tray island"),
        ];
        foreach (var (id, value, label) in bindings)
        {
            // Each id is unregistered first, so a cleared or changed shortcut stops working and
            // registering the same id again doesn't fail; an empty value or sandbox mode leaves it
            // unregistered.
            UnregisterHotKey(window, id);
            var hk = Hotkey.Parse(value);
            if (hk.IsEmpty || AppEnv.Sandbox)
            {
                continue;
            }
            // The modifier flags are separate bits, so adding them equals OR-ing them;
            // MOD_NOREPEAT stops a held key from firing again and again.
            var modifiers = (uint)(MOD_NOREPEAT
                + (hk.Ctrl ? MOD_CONTROL : 0) + (hk.Alt ? MOD_ALT : 0) + (hk.Shift ? MOD_SHIFT : 0) + (hk.Win ? MOD_WIN : 0));
            // Registration fails when another program already holds the combination, and the
            // problem is kept for display.
            if (!RegisterHotKey(window, id, modifiers, (uint)hk.VirtualKey))
            {
                HotkeyProblems.Add($"{label} ({hk}) is already used by another app.");
                Log.Write($"hotkey {hk} refused");
            }
        }
    }

    private void OnHotkey(int id)
    {
        switch (id)
        {
            case PauseHotkeyId: SetPaused(!Settings.Paused); break;
            case PeekHotkeyId: Peek(); break;
            case TrayHotkeyId: ToggleTray(); break;
        }
    }

    /// <summary>The settings window shows the main taskbar's layout as it renders it.</summary>
    public (Taskbar Bar, TaskbarLayout Layout)? MainLayout()
        => (_bars.FirstOrDefault(b => b.Primary) ?? _bars.FirstOrDefault()) is { } bar ? (bar, _layouts.Layout(bar)) : null;

    /// <summary>The layout of the taskbar on one display.</summary>
    public (Taskbar Bar, TaskbarLayout Layout)? LayoutFor(string device)
        => _bars.FirstOrDefault(b => b.Monitor.Device == device) is { } bar ? (bar, _layouts.Layout(bar)) : null;

    /// <summary>
    /// Same fallback greys as TaskbarColour, used until the primary taskbar's colour has been read.
    /// </summary>
    public Color MainColour()
        => (_bars.FirstOrDefault(b => b.Primary) is { } bar && _colours.TryGetValue(bar.Hwnd, out var hit)) ? hit.Colour
        : (SystemTheme.TaskbarDark ? Color.FromRgb(31, 31, 31) : Color.FromRgb(238, 238, 238));

    public void OpenSettings(string? page = null) => SettingsWindow.Open(this, page);

    public void Toast(string text, string? actionLabel = null, Action? action = null, string glyph = "\uE946")
    {
        // Marshalled to the dispatcher, so callers on any thread can show a toast.
        _ui.BeginInvoke(() => ToastWindow.Pop(this, text, actionLabel, action, glyph));
    }

    public void SaveSoon()
    {
        // Stop then Start restarts the 400 ms countdown, so each call pushes the save later.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    public void SaveNow()
    {
        try
        {
            // Only file-system and access failures are caught and logged; anything else propagates
            // to the caller.
            ConfigStore.Save(AppEnv.DataFolder, Config);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("save", ex);
        }
    }

    public void OpenDataFolder()
    {
        try
        {
            // Shell execution opens the folder with its default handler; a failure becomes a
            // toast.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppEnv.DataFolder) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Toast("Couldn't open " + AppEnv.DataFolder, glyph: "\uE946");
        }
    }

    #region Licence

    /// <summary>Read the saved licence and start the clock that looks at it again.</summary>
    private void InitLicence()
    {
        // In sandbox mode the licence state is not written to disk.
        Licence.Init(AppEnv.DataFolder, persist: !AppEnv.Sandbox);
        // Remembered so LicenceChanged can tell a real transition from a repeat.
        _licenceState = Licence.Current;
        _licenceChecked = DateTime.Now;

        // The day can turn over while the program is open with nothing else happening, so the trial
        // is looked at again once a minute.
        var clock = new DispatcherTimer(DispatcherPriority.Background, _ui) { Interval = TimeSpan.FromMinutes(1) };
        // Ticks every minute; CheckLicence itself skips calls less than 50 seconds apart.
        clock.Tick += (_, _) => CheckLicence();
        clock.Start();
    }

    /// <summary>
    /// Looks at the licence once a minute, so a trial that ends is turned off at once instead of
    /// at the next restart. Revocations are re-read every hour while the program runs, so an
    /// order refunded or charged back this session stops being honoured without waiting for a restart.
    /// </summary>
    private async void CheckLicence()
    {
        // Only the paid edition has a licence to watch, and the 50-second floor stops calls close
        // together from checking twice.
        if (!Licence.Paid || (DateTime.Now - _licenceChecked).TotalSeconds < 50)
        {
            return;
        }
        _licenceChecked = DateTime.Now;
        // _revocationsChecked starts at MinValue, so the first check in a session also refreshes
        // revocations, and after that about hourly.
        if ((DateTime.Now - _revocationsChecked).TotalHours >= RevocationsEveryHours)
        {
            _revocationsChecked = DateTime.Now;
            await Licence.RefreshRevocationsAsync();
        }
        // Called whether or not revocations were refreshed, since a trial can expire by the date
        // alone.
        LicenceChanged();
    }

    internal const double RevocationsEveryHours = 1;

    private DateTime _revocationsChecked = DateTime.MinValue;

    /// <summary>
    /// Refreshes at once and restarts the hourly clock; LicenceChanged runs only when the refresh
    /// returns true.
    /// </summary>
    public async void CheckRevocationsNow()
    {
        if (!Licence.Paid)
        {
            return;
        }
        _revocationsChecked = DateTime.Now;
        if (await Licence.RefreshRevocationsAsync())
        {
            LicenceChanged();
        }
    }

    /// <summary>React to the licence having become able to do less than it could, or more.</summary>
    internal void LicenceChanged()
    {
        var state = Licence.Current;
        // Only a change of state acts, so most minute checks do nothing.
        if (state == _licenceState)
        {
            return;
        }
        _licenceState = state;
        Log.Write($"licence: {state}");
        // Only a move to Expired is announced, worded by whether the key was revoked or the trial
        // ran out.
        if (state == Licence.State.Expired)
        {
            var who = Licence.Revoked
                ? "This PC's TaskNest licence key was withdrawn, so the Pro features are off. Your taskbar keeps a free style."
                : "Your TaskNest Pro trial has ended. Your taskbar keeps a free style; a licence key brings the Pro features back.";
            Toast(who, "Buy TaskNest", () => OpenSettings("licence"), "\uE7B3");
        }
        // Either way the taskbar now honours the new rules.
        Reconcile();
        _tray?.Update();
        SettingsWindow.Instance?.Reload();
    }

    private Licence.State _licenceState;
    private DateTime _licenceChecked;

    /// <summary>Says that the trial is over while the taskbar still wears a Pro style.</summary>
    private void AnnounceTrialEnded()
    {
        // Runs once at start, for a paid build whose licence is already Expired.
        if (!Licence.Paid || Licence.Current != Licence.State.Expired)
        {
            return;
        }
        // Any per-display look counts as a Pro feature in use, as well as a Pro shape or surface.
        var wearing = Features.IsProShape(Settings.Look.Shape) || Features.IsProSurface(Settings.Look.Surface)
            || Settings.MonitorLooks.Count > 0;
        if (wearing)
        {
            Toast("Your TaskNest Pro trial has ended, so your taskbar uses a free style for now.",
                  "Buy TaskNest", () => OpenSettings("licence"), "\uE7B3");
        }
    }

    /// <summary>A key the settings window collected from the buyer.</summary>
    public (string? User, string Problem) ActivateLicence(string key)
    {
        var result = Licence.Activate(key);
        // A non-null User means the key was accepted; otherwise the result goes back with its
        // Problem for the settings window to show.
        if (result.User is not null)
        {
            Log.Write("licence activated");
            LicenceChanged();
            Toast($"Thank you, {result.User}! TaskNest Pro is yours for good on this PC.", glyph: "\uE73E");
        }
        return result;
    }

    /// <summary>Opens the payment page, or the WhatsApp link if no page is configured in this build.</summary>
    public void OpenBuyPage()
    {
        // An empty purchase address falls back to the contact link.
        if (Licence.PurchaseUrl.Length == 0)
        {
            OpenLicenceLink(whatsApp: true);
            return;
        }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Licence.BuyLink()) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Toast("Couldn't open the payment page. Open https://pay.tasknest.example/buy in your browser, or pay by UPI payments@ybl and message us.");
        }
    }

    /// <summary>Opens the email or WhatsApp link the buyer's own client handles.</summary>
    public void OpenLicenceLink(bool whatsApp)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Licence.ContactLink(whatsApp)) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Toast($"Couldn't open {(whatsApp ? "WhatsApp" : "your email")}. Write to {(whatsApp ? "WhatsApp 00000 00000" : "licence@tasknest.example")} instead.");
        }
    }
    #endregion

    #region Updates

    /// <summary>
    /// One shared client serves checks and downloads; its 10-minute timeout bounds downloads, while
    /// checks carry their own 20-second token.
    /// </summary>
    private static readonly System.Net.Http.HttpClient UpdateHttp = CreateUpdateClient();

    private static System.Net.Http.HttpClient CreateUpdateClient()
    {
        var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("TaskNest/" + AppEnv.Version);
        return http;
    }

    private async void CheckForUpdateSoon()
    {
        // Automatic checks need a paid build that can check, run at most once per calendar day and
        // wait 45 seconds after start; a sandbox run checks only when an update address is set in
        // the environment.
        if (!Licence.Paid || !Updater.CanCheck)
        {
            return;
        }
        if (AppEnv.Sandbox && Environment.GetEnvironmentVariable("TASKNEST_UPDATE_URL") is null)
        {
            return;
        }
        if (!Config.Settings.AutoUpdateCheck || Config.LastUpdateCheck?.Date == DateTime.Today)
        {
            return;
        }
        await Task.Delay(TimeSpan.FromSeconds(45));
        await CheckForUpdate(false);
    }

    public async Task CheckForUpdate(bool userInitiated)
    {
        if (!Licence.Paid)
        {
            if (userInitiated)
            {
                Toast("The free edition of TaskNest doesn't update itself.");
            }
            return;
        }
        if (!Updater.CanCheck)
        {
            if (userInitiated)
            {
                Toast("Updates need a valid licence key. Enter yours in Settings > Licence.");
            }
            return;
        }
        // Stops checks from overlapping, such as a manual check during the automatic one; the
        // finally clears the flag however the check ends.
        if (_checkingForUpdate)
        {
            return;
        }
        _checkingForUpdate = true;
        try
        {
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var info = await Updater.CheckAsync(UpdateHttp, Updater.ManifestUrl, Version.Parse(AppEnv.Version),
                                                limit.Token, licenceKey: Licence.UpdateKey);
            // Stamped only after a check completes, so a failed check is tried again on a later
            // start.
            Config.LastUpdateCheck = DateTime.Now;
            SaveSoon();

            // A null result means no newer build.
            if (info is null)
            {
                if (userInitiated)
                {
                    Toast($"TaskNest {AppEnv.Version} is the latest version.");
                }
                return;
            }
            Log.Write($"TaskNest {info.Version} is available");
            // ToString(3) shows major, minor and build only.
            Toast($"TaskNest {info.Version.ToString(3)} is available." + (info.Notes.Length > 0 ? " " + info.Notes : ""),
                  "Update", () => InstallUpdate(info));
        }
        catch (InvalidDataException ex)
        {
            // Verification failures are logged and reported separately from network trouble.
            Log.Write("update check: " + ex.Message);
            if (userInitiated)
            {
                Toast("The update information couldn't be verified, so it was ignored. Try again later.");
            }
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException
                                    or System.Text.Json.JsonException or FormatException)
        {
            // TaskCanceledException covers the 20-second limit as well as the client's own
            // timeout.
            Log.Write("update check", ex);
            if (userInitiated)
            {
                Toast("Couldn't check for updates. Check your internet connection and try again.");
            }
        }
        finally
        {
            _checkingForUpdate = false;
        }
    }

    private bool _checkingForUpdate;

    /// <summary>Downloads a checked build and hands it to the installer, which upgrades in place.</summary>
    public async void InstallUpdate(UpdateInfo info)
    {
        Toast($"Downloading TaskNest {info.Version.ToString(3)}...");
        try
        {
            // Downloaded into a fixed folder under the temp directory; the installer is started
            // with --install and this process keeps running.
            var installer = await Updater.DownloadAsync(UpdateHttp, info, Path.Combine(Path.GetTempPath(), "TaskNest-Update"),
                                                        licenceKey: Licence.UpdateKey);
            Log.Write($"installing TaskNest {info.Version} from {installer}");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installer, "--install") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or IOException
                                    or InvalidDataException or TaskCanceledException or UnauthorizedAccessException
                                    or System.ComponentModel.Win32Exception)
        {
            Log.Write("update", ex);
            Toast("The update couldn't be installed. " + ex.Message);
        }
    }
    #endregion
}
