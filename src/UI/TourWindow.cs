/*
 * Shows one welcome window that steps through four slides, each pairing a title and text with a
 * drawing built on demand. Open reuses the window if it is already showing. The constructor builds
 * the slide list, the frame and the Back/Next bar, then shows slide 0. Show replaces the stage
 * content, replays the entrance animation and updates the buttons and dots. Art builders may start
 * repeating timers through Every, and both a slide change and closing the window stop them, so
 * only the visible slide is ever animated.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using TaskNest.Core;
using TaskNest.Shell;

namespace TaskNest.UI;

/// <summary>The welcome tour. Four short slides, with each taskbar style drawn live rather
/// than illustrated with screenshots. Skippable; showing it changes nothing on disk.</summary>
internal sealed class TourWindow : Window
{
    /// <summary>
    /// The one tour currently open. It is cleared in Closed so the next Open builds a fresh window.
    /// </summary>
    private static TourWindow? _open;
    private readonly TaskNestApp _app;
    private readonly List<Step> _steps;
    private readonly ContentControl _stage = new();
    private readonly StackPanel _dots;
    private readonly Button _back, _next;
    /// <summary>
    /// Timers started by the current slide's art, kept here so StopTimers can stop and forget them.
    /// </summary>
    private readonly List<DispatcherTimer> _timers = [];
    /// <summary>
    /// Stays -1 until Show(0) runs at the end of the constructor.
    /// </summary>
    private int _index = -1;

    public static void Open(TaskNestApp app)
    {
        // A second request brings the existing tour forward instead of opening another window.
        if (_open is not null) { _open.Activate(); return; }
        _open = new TourWindow(app);
        _open.Show();
    }

    private TourWindow(TaskNestApp app)
    {
        _app = app;
        // The hotkey is read once, when the window is built. An empty setting makes the text point
        // to the tray menu's Pause item instead of naming keys.
        var toggle = Hotkey.Parse(app.Settings.PauseHotkey);
        string keys = toggle.IsEmpty ? "the tray menu's Pause" : toggle.ToString();

        // Each step stores a factory rather than a finished element, so its art and timers are
        // built fresh every time the slide is shown. Returning to slide 2, for example, restarts
        // its cycle at Floating.
        _steps =
        [
            new("Welcome to TaskNest", "Your taskbar, with rounded corners and room to breathe. TaskNest only changes how it looks: every button works as before.",
                () => Art(BarShape.Floating)),
            new("Pick a style", "Floating, Pill, Dock (just as wide as your icons), Island (tray and clock on their own) or Edge. Make it see-through, frosted or tinted, and give each monitor its own.",
                CyclingArt),
            new("It steps aside when it should", "A maximised window, Alt+Tab or a full-screen game can have the plain Windows taskbar, and profiles switch style by themselves: a dock on battery, the plain bar while presenting.",
                () => Art(BarShape.Windows)),
            new("The normal taskbar, one key away", $"Press {keys} to put the Windows taskbar back at once, and again to resume. Closing TaskNest always puts it back, and “TaskNest - Restore Windows taskbar” is in the Start menu just in case.",
                KeysArt),
        ];

        DialogKit.Prepare(this, "Welcome to TaskNest", width: 700);
        // Manual sizing with a fixed height keeps the window the same size whatever each slide's
        // text and art would need.
        SizeToContent = SizeToContent.Manual;
        Height = 540;
        Topmost = false;
        ShowInTaskbar = true;
        Icon = SettingsWindow.AppIcon();

        var root = GlassWindow.Dress(this);
        var grid = new Grid { Margin = new Thickness(30, 24, 30, 22) };
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(_stage);

        var bottom = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        Grid.SetRow(bottom, 1);
        _next = new Button { MinWidth = 120 };
        _next.SetResourceReference(StyleProperty, "AccentButtonStyle");
        // On the last slide, labelled Get started by Show, this button closes the tour instead of
        // advancing.
        _next.Click += (_, _) => { if (_index == _steps.Count - 1) Close(); else Show(_index + 1); };
        _back = new Button { Content = "Back", MinWidth = 88 };
        // No bounds check is needed: Back is hidden on slide 0, and Show clamps the index anyway.
        _back.Click += (_, _) => Show(_index - 1);

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        actions.Children.Add(_back);
        _next.Margin = new Thickness(8, 0, 0, 0);
        actions.Children.Add(_next);
        DockPanel.SetDock(actions, Dock.Right);
        bottom.Children.Add(actions);

        _dots = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        bottom.Children.Add(_dots);
        grid.Children.Add(bottom);
        root.Children.Add(grid);

        // The arrow keys check the ends themselves, so Right on the last slide does nothing rather
        // than closing. Escape closes from any slide.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Right && _index < _steps.Count - 1) Show(_index + 1);
            else if (e.Key == Key.Left && _index > 0) Show(_index - 1);
            else if (e.Key == Key.Escape) Close();
        };
        // Stopping the timers here halts the art once the window is gone. Clearing _open lets Open
        // create a new tour later.
        Closed += (_, _) => { StopTimers(); _open = null; };
        Show(0);
    }

    private void Show(int index)
    {
        // The previous slide's timers must stop before its art is replaced, or they would keep
        // redrawing previews that are no longer shown.
        StopTimers();
        // Clamping keeps out-of-range requests on a real slide: Show(-1) shows slide 0 and Show(9)
        // shows slide 3.
        _index = Math.Clamp(index, 0, _steps.Count - 1);
        var step = _steps[_index];

        var text = new StackPanel();
        var art = step.Art();
        art.Margin = new Thickness(0, 0, 0, 22);
        text.Children.Add(art);
        text.Children.Add(new TextBlock
        {
            Text = step.Title, FontSize = 24, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
        });
        text.Children.Add(new TextBlock
        {
            Text = step.Text, FontSize = 14.5, LineHeight = 22, TextWrapping = TextWrapping.Wrap,
            Opacity = 0.88,
        });

        // A gentle slide and fade between slides.
        text.Opacity = 0;
        var slide = new TranslateTransform(24, 0);
        text.RenderTransform = slide;
        _stage.Content = text;
        CubicEase ease = new() { EasingMode = EasingMode.EaseOut };
        // These animations give only a target, so they start from the values set just above.
        // Opacity goes from 0 to 1 in 240 ms and the offset from 24 to 0 in 320 ms, so the fade
        // ends before the slide settles.
        text.BeginAnimation(OpacityProperty,
            new DoubleAnimation(1, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease });
        slide.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(0, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });

        _back.Visibility = _index == 0 ? Visibility.Hidden : Visibility.Visible;
        _next.Content = _index == _steps.Count - 1 ? "Get started" : "Next";

        // The dots are rebuilt on every change. The current slide appears as a 22 by 8 rounded
        // accent bar, and the others as 8 pixel gray dots at 40% opacity. On slide 3 of 4 the row
        // reads dot, dot, bar, dot.
        _dots.Children.Clear();
        for (int i = 0; i < _steps.Count; i++)
        {
            var dot = new Ellipse
            {
                Width = i == _index ? 22 : 8, Height = 8,
                Margin = new Thickness(0, 0, 6, 0), Opacity = i == _index ? 1.0 : 0.40,
            };
            if (i == _index) dot.SetResourceReference(Shape.FillProperty, "AccentFillColorDefaultBrush");
            else dot.Fill = Brushes.Gray;
            if (i == _index) dot.Width = 8;
            var element = i == _index
                ? new Border
                {
                    Width = 22, Height = 8, CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(0, 0, 6, 0),
                    Background = (System.Windows.Media.Brush)FindResource("AccentFillColorDefaultBrush"),
                } as FrameworkElement
                : dot;
            _dots.Children.Add(element);
        }
    }

    private Preview MakePreview()
    {
        // Previews use the main taskbar's layout and the main colour. If there is no layout,
        // null is passed as the taskbar.
        var preview = new Preview { Height = 200 };
        var layout = _app.MainLayout();
        preview.SetTaskbar(layout?.Layout, _app.MainColour());
        return preview;
    }

    private FrameworkElement Art(BarShape shape)
    {
        var preview = MakePreview();
        // The plain taskbar is not a preset; a look with only Shape set to Windows stands for it.
        var look = shape == BarShape.Windows ? new BarLook { Shape = BarShape.Windows } : BarLook.Preset(shape);
        preview.Show(look);
        if (shape == BarShape.Windows)
        {
            // A slow toggle between the plain taskbar and the floating style.
            bool floating = false;
            // Every 1.6 s the preview alternates between the plain and floating looks. The first
            // tick, one interval after the slide opens, shows Floating.
            Every(1600, () => { floating = !floating; preview.Show(floating ? BarLook.Preset(BarShape.Floating) : new BarLook { Shape = BarShape.Windows }); });
        }
        return preview;
    }

    private FrameworkElement CyclingArt()
    {
        var preview = MakePreview();
        var looks = new List<BarLook>
        {
            BarLook.Preset(BarShape.Floating), BarLook.Preset(BarShape.Pill),
            BarLook.Preset(BarShape.Dock), BarLook.Preset(BarShape.Island), BarLook.Preset(BarShape.Edge),
        };
        // Entry 2 is the Dock look. It is made see-through at opacity 70, so the cycle also shows
        // a surface option and not just shapes.
        looks[2].Surface = Surface.SeeThrough; looks[2].Opacity = 70;
        int at = 0;
        preview.Show(looks[0]);
        // The index wraps modulo the five looks (0, 1, 2, 3, 4, 0, and so on), so each style stays
        // on screen for 1.4 s.
        Every(1400, () => { at = (at + 1) % looks.Count; preview.Show(looks[at]); });
        return preview;
    }

    private FrameworkElement KeysArt()
    {
        // The key caps, drawn from the actually chosen hotkey so the tour never lies.
        var row = new System.Windows.Controls.WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 60, 0, 60),
        };
        var hotkey = Hotkey.Parse(_app.Settings.PauseHotkey);
        // Each '+'-separated part of the hotkey's text becomes one cap; a string such as
        // Ctrl+Alt+T gives three caps. An empty hotkey draws a single Pause cap, matching the
        // slide text.
        string[] parts = hotkey.IsEmpty ? ["Pause"] : hotkey.ToString().Split('+');
        for (int i = 0; i < parts.Length; i++)
        {
            // The plus sign goes between caps, never before the first one.
            if (i > 0)
            {
                row.Children.Add(new TextBlock
                {
                    Text = "+", FontSize = 22, Opacity = 0.6,
                    Margin = new Thickness(10, 14, 10, 0),
                });
            }
            var cap = new Border
            {
                MinWidth = 64, Height = 60, CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1), Padding = new Thickness(16, 0, 16, 0),
                Child = new TextBlock
                {
                    Text = parts[i], FontSize = 20, FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
                },
            };
            // Resource references rather than fixed brushes let the caps follow theme resource
            // changes while the slide is shown.
            cap.SetResourceReference(Border.BackgroundProperty, "GlassCardHover");
            cap.SetResourceReference(Border.BorderBrushProperty, "GlassRim");
            row.Children.Add(cap);
        }
        return row;
    }

    /// <summary>
    /// The DispatcherTimer runs the action on the window's thread, first after one full interval
    /// rather than immediately. Registering it in _timers is what lets slide changes and closing
    /// stop it.
    /// </summary>
    private void Every(int milliseconds, Action action)
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
        timer.Tick += (_, _) => action();
        timer.Start();
        _timers.Add(timer);
    }

    private void StopTimers()
    {
        foreach (var timer in _timers) timer.Stop();
        _timers.Clear();
    }

    /// <summary>
    /// Art is a factory, called by Show each time its slide appears.
    /// </summary>
    private sealed record Step(string Title, string Text, Func<FrameworkElement> Art);
}
