/*
 * The one settings window: a page list on the left (style, displays, profiles, behaviour,
 * licence, about) and the chosen page, built afresh from SettingCard rows, on the right. It edits
 * a copy of the app's settings, and every change goes at once through ApplySettings with a fresh
 * copy, so the taskbar, hotkeys and start-up follow it; nothing waits for an OK button. Reload
 * reads the settings and the licence again when the app changed them itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TaskNest.Core;
using TaskNest.Shell;

namespace TaskNest.UI;

internal sealed class SettingsWindow : Window
{
    private static readonly FontFamily Symbols = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private static ImageSource? _icon;

    private static readonly (string Name, string Label, string Glyph)[] Pages =
    [
        ("style", "Style", "\uE771"),
        ("displays", "Displays", "\uE7F4"),
        ("profiles", "Profiles", "\uE81C"),
        ("behaviour", "Behaviour", "\uE713"),
        ("licence", "Licence", "\uE8D7"),
        ("about", "About", "\uE946"),
    ];

    private static readonly (BarShape Shape, string Label)[] ShapeNames =
    [
        (BarShape.Windows, "Windows"), (BarShape.Floating, "Floating"), (BarShape.Pill, "Pill"),
        (BarShape.Dock, "Dock"), (BarShape.Island, "Island"), (BarShape.Edge, "Edge"),
    ];

    private readonly TaskNestApp _app;
    private readonly ScrollViewer _content = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly StackPanel _nav = new() { Width = 190, Margin = new Thickness(12, 16, 8, 16) };
    private Settings _settings;
    private string _page = "style";
    /// <summary>The display whose own look the style page edits; null for the main look.</summary>
    private string? _device;
    private Preview? _preview;

    public static SettingsWindow? Instance { get; private set; }

    public static bool IsOpen => Instance is not null;

    /// <summary>Opens the window at a page, or brings the open one forward there; null opens the first page.</summary>
    public static void Open(TaskNestApp app, string? page)
    {
        if (Instance is null)
        {
            Instance = new SettingsWindow(app);
            Instance.Show();
        }
        Instance.ShowPage(Pages.Any(p => p.Name == page) ? page! : Pages[0].Name);
        if (Instance.WindowState == WindowState.Minimized)
        {
            Instance.WindowState = WindowState.Normal;
        }
        Instance.Activate();
    }

    /// <summary>The app icon, for this window and the tour.</summary>
    public static ImageSource AppIcon()
        => _icon ??= BitmapFrame.Create(new Uri("pack://application:,,,/TaskNest;component/TaskNest.ico"));

    private SettingsWindow(TaskNestApp app)
    {
        _app = app;
        _settings = app.Settings.Clone();
        DialogKit.Prepare(this, "TaskNest Settings", 940);
        SizeToContent = SizeToContent.Manual;
        Height = 700;
        Topmost = false;
        ShowInTaskbar = true;
        ResizeMode = ResizeMode.CanResize;
        Icon = AppIcon();

        var root = GlassWindow.Dress(this);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(_nav);
        Grid.SetColumn(_content, 1);
        grid.Children.Add(_content);
        root.Children.Add(grid);
        Closed += (_, _) => Instance = null;
    }

    /// <summary>Reads the app's settings and the licence state into the page again.</summary>
    public void Reload()
    {
        _settings = _app.Settings.Clone();
        ShowPage(_page);
    }

    private void ShowPage(string page)
    {
        _page = page;
        // A display that no longer has a look of its own leaves the style page on the main look.
        if ((page != "style" && page != "displays") || (_device is not null && _settings.OwnLook(_app.Fingerprint, _device) is null))
        {
            _device = null;
        }
        _nav.Children.Clear();
        foreach (var (name, label, glyph) in Pages)
        {
            var button = new Button
            {
                Content = Labelled(glyph, label), HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 4),
                Padding = new Thickness(12, 8, 12, 8), Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), FontWeight = name == page ? FontWeights.SemiBold : FontWeights.Normal,
            };
            if (name == page)
            {
                button.SetResourceReference(BackgroundProperty, "GlassCardHover");
            }
            button.Click += (_, _) => ShowPage(name);
            _nav.Children.Add(button);
        }

        _preview = null;
        var panel = new StackPanel { Margin = new Thickness(16, 20, 24, 24) };
        panel.Children.Add(new TextBlock
        {
            Text = page == "style" && _device is not null ? $"Style of {_device}" : Pages.First(p => p.Name == page).Label,
            FontSize = 26, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 16),
        });
        switch (page)
        {
            case "style": StylePage(panel); break;
            case "displays": DisplaysPage(panel); break;
            case "profiles": ProfilesPage(panel); break;
            case "behaviour": BehaviourPage(panel); break;
            case "licence": LicencePage(panel); break;
            default: AboutPage(panel); break;
        }
        _content.Content = panel;
    }

    /// <summary>Hands a fresh copy of the edited settings to the app, and shows the look.</summary>
    private void Commit()
    {
        _app.ApplySettings(_settings.Clone());
        _preview?.Show(ShownLook());
    }

    /// <summary>The look the taskbar draws on the display the page is for (the main display for the main look).</summary>
    private BarLook ShownLook()
    {
        var bar = PageLayout()?.Bar;
        return LookResolver.Resolve(_settings, _app.Fingerprint, bar?.Monitor.Device ?? _device ?? "", bar?.Primary ?? _device is null,
            _app.Pro, null, Override.None);
    }

    /// <summary>The taskbar the page is for: the main one, or the edited display's.</summary>
    private (Taskbar Bar, TaskbarLayout Layout)? PageLayout() => _device is null ? _app.MainLayout() : _app.LayoutFor(_device);

    /// <summary>The look the style page edits: the main one, or the display's own.</summary>
    private BarLook EditedLook()
        => _device is not null && _settings.OwnLook(_app.Fingerprint, _device) is { } own ? own : _settings.Look;

    /// <summary>Changes the edited look, keeping both of a display's stored copies the same, and applies it.</summary>
    private void Edit(Action<BarLook> change, bool rebuild = false)
    {
        var look = EditedLook();
        change(look);
        if (_device is not null && look != _settings.Look)
        {
            _settings.SetOwnLook(_app.Fingerprint, _device, look);
        }
        Commit();
        if (rebuild)
        {
            ShowPage(_page);
        }
    }

    private void StylePage(StackPanel panel)
    {
        var look = EditedLook();
        var pro = _app.Pro;
        if (_device is not null)
        {
            var back = new Button { Content = "Back to the main style", Margin = new Thickness(0, 0, 0, 12), HorizontalAlignment = HorizontalAlignment.Left };
            back.Click += (_, _) => { _device = null; ShowPage("style"); };
            panel.Children.Add(back);
        }

        _preview = new Preview { Height = 180, Margin = new Thickness(0, 0, 0, 16) };
        var layout = PageLayout();
        _preview.SetTaskbar(layout?.Layout, _app.MainColour());
        _preview.Show(ShownLook());
        panel.Children.Add(_preview);

        var shapes = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        foreach (var (shape, label) in ShapeNames)
        {
            var box = new StackPanel();
            box.Children.Add(Preview.Thumbnail(shape, SystemTheme.TaskbarDark));
            box.Children.Add(new TextBlock
            {
                Text = Features.IsProShape(shape) && !pro ? label + "  (Pro)" : label,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0),
                FontWeight = look.Shape == shape ? FontWeights.SemiBold : FontWeights.Normal,
            });
            var button = new Button { Content = box, Padding = new Thickness(8), Margin = new Thickness(0, 0, 8, 8) };
            if (look.Shape == shape)
            {
                button.SetResourceReference(StyleProperty, "AccentButtonStyle");
            }
            button.Click += (_, _) =>
            {
                if (_device is null)
                {
                    // SetShape refuses a Pro shape with its own toast, and reloads this window.
                    _app.SetShape(shape);
                    return;
                }
                Edit(l => l.Shape = shape, rebuild: true);
            };
            shapes.Children.Add(button);
        }
        panel.Children.Add(shapes);

        var surfaces = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (surface, label) in new[]
        {
            (Surface.Windows, "Windows"), (Surface.SeeThrough, "See-through"), (Surface.Frosted, "Frosted"), (Surface.Tint, "Tint"),
        })
        {
            var locked = Features.IsProSurface(surface) && !pro;
            var radio = new RadioButton
            {
                Content = locked ? label + " (Pro)" : label, GroupName = "surface", IsChecked = look.Surface == surface,
                IsEnabled = !locked, Margin = new Thickness(0, 0, 16, 0),
            };
            radio.Checked += (_, _) => { if (EditedLook().Surface != surface) Edit(l => l.Surface = surface, rebuild: true); };
            surfaces.Children.Add(radio);
        }
        panel.Children.Add(Card("\uE790", "Surface", "What the bar is filled with", surfaces));

        if (look.Surface == Surface.SeeThrough)
        {
            panel.Children.Add(Card("\uEF1F", "Opacity", "How much of the bar you see", Range(look.Opacity, 20, 100, (l, v) => l.Opacity = v)));
        }
        if (look.Surface == Surface.Tint)
        {
            panel.Children.Add(TintCard(look));
        }
        if (look.Surface is Surface.Frosted or Surface.Tint)
        {
            panel.Children.Add(Card("\uE706", "Tint strength", null, Range(look.TintStrength, 0, 100, (l, v) => l.TintStrength = v)));
        }
        panel.Children.Add(Card("\uE91F", "Corner radius", null, Range(look.CornerRadius, 0, 40, (l, v) => l.CornerRadius = v)));
        panel.Children.Add(Card("\uE7F8", "Smooth corners", "Draws anti-aliased corners over the bar's own", Switch(look.SmoothCorners, (l, v) => l.SmoothCorners = v)));
        var shadow = Switch(look.Shadow, (l, v) => l.Shadow = v);
        shadow.IsEnabled = pro;
        panel.Children.Add(Card("\uE81E", pro ? "Shadow" : "Shadow  (Pro)", "A soft shadow under the floating bar", shadow));
        panel.Children.Add(Card("\uE81E", "Shadow strength", null, Range(look.ShadowStrength, 0, 100, (l, v) => l.ShadowStrength = v)));
        panel.Children.Add(Card("\uE744", "Left margin", null, Range(look.MarginLeft, 0, 400, (l, v) => l.MarginLeft = v)));
        panel.Children.Add(Card("\uE744", "Right margin", null, Range(look.MarginRight, 0, 400, (l, v) => l.MarginRight = v)));
        panel.Children.Add(Card("\uE745", "Top margin", null, Range(look.MarginTop, 0, 16, (l, v) => l.MarginTop = v)));
        panel.Children.Add(Card("\uE745", "Bottom margin", null, Range(look.MarginBottom, 0, 16, (l, v) => l.MarginBottom = v)));
        if (look.Shape is BarShape.Dock or BarShape.Edge)
        {
            panel.Children.Add(Card("\uE9A6", "Dock padding", "Room between the icons and the ends of each run", Range(look.DockPadding, 0, 40, (l, v) => l.DockPadding = v)));
        }
        if (look.Shape is BarShape.Dock or BarShape.Island or BarShape.Edge)
        {
            panel.Children.Add(Card("\uE823", "Show the tray and clock", null, Switch(look.ShowTray, (l, v) => l.ShowTray = v)));
        }
        if (look.Shape is BarShape.Dock or BarShape.Edge)
        {
            panel.Children.Add(Card("\uE7C4", "Show the widgets", "The buttons away from the main group", Switch(look.ShowWidgets, (l, v) => l.ShowWidgets = v)));
        }
    }

    private SettingCard TintCard(BarLook look)
    {
        var problem = new TextBlock { Foreground = Brushes.OrangeRed, TextWrapping = TextWrapping.Wrap };
        var box = new TextBox { Text = look.Tint, Width = 160 };
        void Take()
        {
            var text = box.Text.Trim();
            if (text != "accent" && Colours.Parse(text) is null)
            {
                problem.Text = "Write accent, or a colour such as #3366CC.";
                return;
            }
            problem.Text = "";
            if (EditedLook().Tint != text)
            {
                Edit(l => l.Tint = text);
            }
        }
        box.LostFocus += (_, _) => Take();
        box.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Take(); };
        var card = Card("\uE790", "Tint", "accent follows Windows' accent colour; or a hex colour such as #3366CC", box);
        card.Footer = problem;
        return card;
    }

    private void DisplaysPage(StackPanel panel)
    {
        var pro = _app.Pro;
        panel.Children.Add(Note(pro
            ? "Give a display a style of its own. The others wear the main style."
            : "A style of its own for each display is part of TaskNest Pro. Without it, only the main display is styled."));
        foreach (var monitor in _app.Monitors)
        {
            var device = monitor.Device;
            var own = _settings.OwnLook(_app.Fingerprint, device) is not null;
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var toggle = new CheckBox { Content = "Own style", IsChecked = own, IsEnabled = pro, VerticalAlignment = VerticalAlignment.Center };
            toggle.Click += (_, _) =>
            {
                _settings.SetOwnLook(_app.Fingerprint, device, toggle.IsChecked == true ? _settings.Look.Clone() : null);
                Commit();
                ShowPage("displays");
            };
            row.Children.Add(toggle);
            if (own && pro)
            {
                var edit = new Button { Content = "Edit style", Margin = new Thickness(12, 0, 0, 0) };
                edit.Click += (_, _) => { _device = device; ShowPage("style"); };
                row.Children.Add(edit);
            }
            panel.Children.Add(Card("\uE7F4", device,
                $"{monitor.Bounds.Width} x {monitor.Bounds.Height}{(monitor.Primary ? ", main display" : "")}", row));
        }
    }

    private void ProfilesPage(StackPanel panel)
    {
        var pro = _app.Pro;
        panel.Children.Add(Note(pro
            ? "Profiles switch the style by themselves. They are checked in order, and the first that matches wins."
            : "Profiles are part of TaskNest Pro."));
        var profiles = _settings.Profiles;
        for (var i = 0; i < profiles.Count; i++)
        {
            var index = i;
            var profile = profiles[i];
            var row = new StackPanel { Orientation = Orientation.Horizontal, IsEnabled = pro };
            var enabled = new CheckBox { Content = "On", IsChecked = profile.Enabled, VerticalAlignment = VerticalAlignment.Center };
            enabled.Click += (_, _) => { profile.Enabled = enabled.IsChecked == true; Commit(); };
            row.Children.Add(enabled);
            row.Children.Add(Action("\uE70E", "Move up", index > 0, () => Swap(index, index - 1)));
            row.Children.Add(Action("\uE70D", "Move down", index < profiles.Count - 1, () => Swap(index, index + 1)));
            row.Children.Add(Action("\uE74D", "Remove", true, () => { profiles.RemoveAt(index); Commit(); ShowPage("profiles"); }));
            panel.Children.Add(Card("\uE81C", profile.Describe(), "Becomes " + ShapeNames.First(s => s.Shape == profile.Shape).Label, row));
        }

        var when = new ComboBox { Width = 250, Margin = new Thickness(0, 0, 8, 0) };
        foreach (var condition in Enum.GetValues<ProfileCondition>())
        {
            when.Items.Add(new ComboBoxItem { Content = new Profile { When = condition }.Describe(), Tag = condition });
        }
        when.SelectedIndex = 0;
        var shape = new ComboBox { Width = 120, Margin = new Thickness(0, 0, 8, 0) };
        foreach (var (value, label) in ShapeNames)
        {
            shape.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        }
        shape.SelectedIndex = 0;
        var add = new Button { Content = "Add" };
        add.Click += (_, _) =>
        {
            var profile = new Profile
            {
                When = (ProfileCondition)((ComboBoxItem)when.SelectedItem).Tag,
                Shape = (BarShape)((ComboBoxItem)shape.SelectedItem).Tag,
            };
            if (profile.When == ProfileCondition.AppRunning)
            {
                var prompt = new TextPrompt("Apps", "While which apps are open? Separate their names with semicolons, such as notepad; code", "") { Owner = this };
                if (prompt.ShowDialog() != true || Profiles.AppNames(prompt.Value).Count == 0)
                {
                    return;
                }
                profile.Apps = string.Join("; ", Profiles.AppNames(prompt.Value));
            }
            profiles.Add(profile);
            Commit();
            ShowPage("profiles");
        };
        var adder = new StackPanel { Orientation = Orientation.Horizontal, IsEnabled = pro };
        adder.Children.Add(when);
        adder.Children.Add(shape);
        adder.Children.Add(add);
        panel.Children.Add(Card("\uE710", "Add a profile", "When this happens, the bar becomes", adder));

        void Swap(int a, int b)
        {
            (profiles[a], profiles[b]) = (profiles[b], profiles[a]);
            Commit();
            ShowPage("profiles");
        }
    }

    private void BehaviourPage(StackPanel panel)
    {
        var pro = _app.Pro;
        var pause = new Button { Content = _settings.Paused ? "Resume" : "Pause" };
        // SetPaused saves, restyles and reloads this window itself.
        pause.Click += (_, _) => _app.SetPaused(!_app.Settings.Paused);
        panel.Children.Add(Card(_settings.Paused ? "\uE768" : "\uE769", _settings.Paused ? "TaskNest is paused" : "TaskNest is styling your taskbar",
            "Paused, the taskbar looks as Windows draws it", pause));
        panel.Children.Add(Card("\uE740", "Windows taskbar while a window is maximised", null,
            Setting(_settings.RestoreWhenMaximised, v => _settings.RestoreWhenMaximised = v)));
        panel.Children.Add(Card("\uE7C4", "Windows taskbar while switching tasks", "Alt+Tab and Task view",
            Setting(_settings.RestoreOnTaskSwitch, v => _settings.RestoreOnTaskSwitch = v)));

        var autoHide = new ComboBox { Width = 260 };
        foreach (var (mode, label) in new[]
        {
            (AutoHideMode.Windows, "Left to Windows"), (AutoHideMode.Always, "Always"),
            (AutoHideMode.WhenMaximised, pro ? "When a window is maximised" : "When a window is maximised (Pro)"),
        })
        {
            autoHide.Items.Add(new ComboBoxItem { Content = label, Tag = mode, IsEnabled = mode != AutoHideMode.WhenMaximised || pro });
            if (_settings.AutoHide == mode)
            {
                autoHide.SelectedIndex = autoHide.Items.Count - 1;
            }
        }
        autoHide.SelectionChanged += (_, _) => { _settings.AutoHide = (AutoHideMode)((ComboBoxItem)autoHide.SelectedItem).Tag; Commit(); };
        panel.Children.Add(Card("\uE7B3", "Auto-hide the taskbar", null, autoHide));
        panel.Children.Add(Card("\uE706", "Pause in high contrast", "High contrast themes keep the taskbar as Windows draws it",
            Setting(_settings.PauseInHighContrast, v => _settings.PauseInHighContrast = v)));
        panel.Children.Add(Card("\uE7E8", "Start with Windows", null, Setting(_settings.StartWithWindows, v => _settings.StartWithWindows = v)));

        panel.Children.Add(HotkeyCard("Pause shortcut", "Puts the Windows taskbar back, and again to resume", _settings.PauseHotkey, v => _settings.PauseHotkey = v));
        panel.Children.Add(HotkeyCard("Peek shortcut", "Shows the whole taskbar for a few seconds (Pro)", _settings.PeekHotkey, v => _settings.PeekHotkey = v));
        panel.Children.Add(HotkeyCard("Tray island shortcut", "Shows or hides the tray and clock", _settings.TrayHotkey, v => _settings.TrayHotkey = v));
        foreach (var problem in _app.HotkeyProblems)
        {
            panel.Children.Add(new TextBlock { Text = problem, Foreground = Brushes.OrangeRed, Margin = new Thickness(4, 0, 0, 6) });
        }
        panel.Children.Add(Card("\uE895", "Check for updates by itself", "Once a day", Setting(_settings.AutoUpdateCheck, v => _settings.AutoUpdateCheck = v)));
    }

    private SettingCard HotkeyCard(string header, string description, string value, Action<string> set)
    {
        var change = new Button { Content = value.Length > 0 ? value : "None" };
        change.Click += (_, _) =>
        {
            var prompt = new TextPrompt(header, "Type the shortcut, such as Ctrl+Alt+B. Leave it empty for none.", value) { Owner = this };
            if (prompt.ShowDialog() != true)
            {
                return;
            }
            var hotkey = Hotkey.Parse(prompt.Value);
            if (hotkey.IsEmpty && prompt.Value.Trim().Length > 0)
            {
                MessageBox.Show(this, $"\"{prompt.Value}\" isn't a shortcut. Use modifiers and one key, such as Ctrl+Alt+B.", "TaskNest");
                return;
            }
            set(hotkey.ToString());
            Commit();
            ShowPage("behaviour");
        };
        return Card("\uE765", header, description, change);
    }

    private void LicencePage(StackPanel panel)
    {
        if (!Licence.Paid)
        {
            panel.Children.Add(Note("This is the free edition of TaskNest: the Windows, Floating and Pill styles on your main display, for good."));
            return;
        }
        _app.CheckRevocationsNow();
        var state = Licence.Current switch
        {
            Licence.State.Licensed => "TaskNest Pro is licensed on this PC. Thank you!",
            Licence.State.Trial => "You are trying TaskNest Pro. The trial lasts 14 days from the first start.",
            _ when Licence.Revoked => "This PC's licence key was withdrawn, so the Pro features are off.",
            _ => "The TaskNest Pro trial has ended. A licence key brings the Pro features back.",
        };
        panel.Children.Add(Note(state));
        foreach (var feature in Features.ProList)
        {
            panel.Children.Add(new TextBlock { Text = "\u2022  " + feature, Margin = new Thickness(8, 0, 0, 4) });
        }

        var problem = new TextBlock { Foreground = Brushes.OrangeRed, TextWrapping = TextWrapping.Wrap };
        var enter = DialogKit.Accent("Enter a licence key");
        enter.Click += (_, _) =>
        {
            var prompt = new TextPrompt("Licence key", "Paste the licence key from your purchase email.", "") { Owner = this };
            if (prompt.ShowDialog() == true)
            {
                // An accepted key reloads this window through LicenceChanged.
                var (user, why) = _app.ActivateLicence(prompt.Value);
                problem.Text = user is null ? why : "";
            }
        };
        var key = Card("\uE8D7", "Licence key", "Already bought TaskNest Pro? Enter the key here.", enter);
        key.Footer = problem;
        panel.Children.Add(key);

        var buy = new Button { Content = "Buy TaskNest Pro" };
        buy.Click += (_, _) => _app.OpenBuyPage();
        panel.Children.Add(Card("\uE719", "Buy", null, buy));
        var contact = new StackPanel { Orientation = Orientation.Horizontal };
        contact.Children.Add(Action("\uE715", "Email", true, () => _app.OpenLicenceLink(whatsApp: false)));
        contact.Children.Add(Action("\uE8BD", "WhatsApp", true, () => _app.OpenLicenceLink(whatsApp: true)));
        panel.Children.Add(Card("\uE8F2", "Questions about your licence?", null, contact));
    }

    private void AboutPage(StackPanel panel)
    {
        panel.Children.Add(Note($"TaskNest {AppEnv.Version}"));
        var update = new Button { Content = "Check for updates" };
        update.Click += async (_, _) => await _app.CheckForUpdate(true);
        panel.Children.Add(Card("\uE895", "Updates", null, update));
        var data = new Button { Content = "Open data folder" };
        data.Click += (_, _) => _app.OpenDataFolder();
        panel.Children.Add(Card("\uE8B7", "Data folder", "Settings, licence and log", data));

        var export = new Button { Content = "Export settings", Margin = new Thickness(0, 0, 8, 0) };
        export.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { FileName = "TaskNest settings.json", Filter = "Settings (*.json)|*.json" };
            if (dialog.ShowDialog(this) == true)
            {
                Try(() => File.WriteAllText(dialog.FileName, ConfigStore.Export(_app.Settings)));
            }
        };
        var import = new Button { Content = "Import settings" };
        import.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Settings (*.json)|*.json|All files|*.*" };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            Try(() =>
            {
                if (ConfigStore.Import(File.ReadAllText(dialog.FileName)) is not { } imported)
                {
                    MessageBox.Show(this, "That isn't a TaskNest settings file.", "TaskNest");
                    return;
                }
                _app.ApplySettings(imported);
                Reload();
            });
        };
        var files = new StackPanel { Orientation = Orientation.Horizontal };
        files.Children.Add(export);
        files.Children.Add(import);
        panel.Children.Add(Card("\uE8C8", "Settings file", "Move your settings to another PC", files));
    }

    private void Try(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "TaskNest");
        }
    }

    private static SettingCard Card(string glyph, string header, string? description, object content)
        => new() { Glyph = glyph, Header = header, Description = description, Content = content };

    private static TextBlock Note(string text)
        => new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12), Opacity = 0.85 };

    private static StackPanel Labelled(string glyph, string label)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = glyph, FontFamily = Symbols, FontSize = 16, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    private static Button Action(string glyph, string label, bool enabled, Action click)
    {
        var button = new Button { Content = Labelled(glyph, label), IsEnabled = enabled, Margin = new Thickness(8, 0, 0, 0) };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>A slider over a whole-number field of the edited look.</summary>
    private Slider Range(int value, int min, int max, Action<BarLook, int> set)
    {
        var slider = new Slider
        {
            Minimum = min, Maximum = max, Value = value, Width = 220, IsSnapToTickEnabled = true, TickFrequency = 1,
            AutoToolTipPlacement = System.Windows.Controls.Primitives.AutoToolTipPlacement.TopLeft,
        };
        slider.ValueChanged += (_, e) => Edit(l => set(l, (int)e.NewValue));
        return slider;
    }

    /// <summary>A switch over a flag of the edited look.</summary>
    private CheckBox Switch(bool value, Action<BarLook, bool> set)
    {
        var box = new CheckBox { IsChecked = value };
        box.Click += (_, _) => Edit(l => set(l, box.IsChecked == true));
        return box;
    }

    /// <summary>A switch over a flag of the settings themselves.</summary>
    private CheckBox Setting(bool value, Action<bool> set)
    {
        var box = new CheckBox { IsChecked = value };
        box.Click += (_, _) => { set(box.IsChecked == true); Commit(); };
        return box;
    }
}
