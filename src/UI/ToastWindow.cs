/*
 * A small glass note at the bottom right of the primary display's work area: a glyph, the text,
 * and an optional accent button that runs an action. It never takes the focus, closes itself after
 * a few seconds (longer with an action) or at its close button, and a new toast replaces the one
 * on screen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace TaskNest.UI;

internal sealed class ToastWindow : Window
{
    /// <summary>The toast on screen, replaced by the next one.</summary>
    private static ToastWindow? _current;

    private readonly DispatcherTimer _timer;

    private ToastWindow(string text, string? actionLabel, Action? action, string glyph)
    {
        Title = "TaskNest";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Width = 380;
        SizeToContent = SizeToContent.Height;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        ThemeMode = ThemeMode.System;
        var root = GlassWindow.Dress(this);

        var grid = new Grid { Margin = new Thickness(16, 14, 8, 14) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock
        {
            Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 20,
            Margin = new Thickness(0, 2, 14, 0),
        });

        var body = new StackPanel();
        Grid.SetColumn(body, 1);
        body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13.5, LineHeight = 20 });
        if (actionLabel is not null)
        {
            var button = DialogKit.Accent(actionLabel);
            button.IsDefault = false;
            button.HorizontalAlignment = HorizontalAlignment.Left;
            button.Margin = new Thickness(0, 10, 0, 0);
            button.Click += (_, _) => { Close(); action?.Invoke(); };
            body.Children.Add(button);
        }
        grid.Children.Add(body);

        var close = new Button
        {
            Content = "\uE711", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 10,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(8),
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, -6, 0, 0), ToolTip = "Close",
        };
        Grid.SetColumn(close, 2);
        close.Click += (_, _) => Close();
        grid.Children.Add(close);

        var card = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Child = grid };
        card.SetResourceReference(Border.BackgroundProperty, "GlassPanel");
        card.SetResourceReference(Border.BorderBrushProperty, "GlassRim");
        root.Children.Add(card);

        // Placed once its height is known, just above the taskbar at the bottom right.
        SizeChanged += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            Left = area.Right - ActualWidth - 12;
            Top = area.Bottom - ActualHeight - 12;
        };
        Left = Top = -32000;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(actionLabel is null ? 6 : 12) };
        _timer.Tick += (_, _) => Close();
        Closed += (_, _) =>
        {
            _timer.Stop();
            if (_current == this)
            {
                _current = null;
            }
        };
    }

    /// <summary>Shows a toast in place of any still on screen.</summary>
    public static void Pop(TaskNestApp app, string text, string? actionLabel, Action? action, string glyph)
    {
        _current?.Close();
        _current = new ToastWindow(text, actionLabel, action, glyph);
        _current.Show();
        _current._timer.Start();
    }
}
