/*
 * Shows a NativeMenu as a glass popup at the cursor and waits until it closes, the same contract
 * as TrackPopupMenuEx. The position comes in physical pixels and is kept inside that monitor's
 * work area, so the menu opens upward from the tray. Submenus open beside their row as popups of
 * the same window. Choosing a command closes everything, then runs its action; Escape, a click
 * elsewhere or losing activation close it with nothing run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using TaskNest.Shell;

namespace TaskNest.UI;

internal sealed class GlassMenu : Window
{
    private static readonly FontFamily Symbols = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>The command chosen, run once the menu has closed.</summary>
    private Action? _chosen;
    private bool _closing;
    /// <summary>Every submenu popup, closed with the menu.</summary>
    private readonly List<Popup> _popups = [];

    private GlassMenu(NativeMenu menu)
    {
        Title = "TaskNest";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        ThemeMode = ThemeMode.System;
        Left = Top = -32000;
        var root = GlassWindow.Dress(this);
        root.Children.Add(List(menu, new List<Popup>()));

        KeyDown += (_, e) => { if (e.Key == Key.Escape) Finish(null); };
        Deactivated += (_, _) => Finish(null);
    }

    /// <summary>Shows the menu at x, y (physical pixels) and returns once it has closed and its command has run.</summary>
    public static void ShowAndWait(NativeMenu menu, int x, int y)
    {
        var window = new GlassMenu(menu);
        var frame = new DispatcherFrame();
        window.Closed += (_, _) => frame.Continue = false;
        window.ContentRendered += (_, _) => window.Place(x, y);
        window.Show();
        // A tray click leaves the shell in front; the menu must be active for a click elsewhere to close it.
        WindowsState.ForceForeground(new WindowInteropHelper(window).Handle);
        window.Activate();
        Dispatcher.PushFrame(frame);
        window._chosen?.Invoke();
    }

    /// <summary>Puts the menu above and right of the point, kept inside the monitor's work area.</summary>
    private void Place(int x, int y)
    {
        var monitors = Taskbars.Monitors();
        if (monitors.Count == 0)
        {
            return;
        }
        var monitor = monitors.FirstOrDefault(m => m.Bounds.Contains(x, y)) ?? Core.Displays.Primary(monitors);
        var area = monitor.WorkArea;
        var width = (int)Math.Ceiling(ActualWidth * monitor.Scale);
        var height = (int)Math.Ceiling(ActualHeight * monitor.Scale);
        var left = Math.Clamp(x, area.X, Math.Max(area.X, area.Right - width));
        var top = Math.Clamp(y - height, area.Y, Math.Max(area.Y, area.Bottom - height));
        Native.SetWindowPos(new WindowInteropHelper(this).Handle, 0, left, top, 0, 0, Native.SWP_NOSIZE);
    }

    private void Finish(Action? chosen)
    {
        if (_closing)
        {
            return;
        }
        _closing = true;
        _chosen = chosen;
        foreach (var popup in _popups)
        {
            popup.IsOpen = false;
        }
        Close();
    }

    /// <summary>The rows of one menu level; opened lists the submenus open at that level.</summary>
    private FrameworkElement List(NativeMenu menu, List<Popup> opened)
    {
        var panel = new StackPanel { Margin = new Thickness(4), MinWidth = 240 };
        var entries = menu.Entries.ToList();
        if (entries.Count > 0 && entries[^1].Text is null)
        {
            entries.RemoveAt(entries.Count - 1);
        }
        foreach (var entry in entries)
        {
            if (entry.Text is null)
            {
                var line = new Border { Height = 1, Margin = new Thickness(8, 4, 8, 4), Opacity = 0.5 };
                line.SetResourceReference(Border.BackgroundProperty, "GlassRim");
                panel.Children.Add(line);
                continue;
            }
            panel.Children.Add(Row(entry, opened));
        }
        return panel;
    }

    private FrameworkElement Row(NativeMenu.Entry entry, List<Popup> opened)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        if (entry.Checked)
        {
            grid.Children.Add(new TextBlock
            {
                Text = entry.Radio ? "\u25CF" : "\uE73E", FontFamily = entry.Radio ? FontFamily : Symbols,
                FontSize = entry.Radio ? 9 : 12, VerticalAlignment = VerticalAlignment.Center,
            });
        }
        var glyph = new TextBlock { Text = entry.Glyph ?? "", FontFamily = Symbols, FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(glyph, 1);
        grid.Children.Add(glyph);
        // Win32 menu text marks an underlined key with '&' and writes a real one as "&&".
        var text = new TextBlock
        {
            Text = entry.Text!.Replace("&&", "\0").Replace("&", "").Replace("\0", "&"),
            FontWeight = entry.Default ? FontWeights.Bold : FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(text, 2);
        grid.Children.Add(text);

        var row = new Border
        {
            Child = grid, CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 7, 6, 7),
            Background = Brushes.Transparent,
        };
        if (!entry.Enabled || (entry.Sub is { Count: 0 }))
        {
            row.Opacity = 0.45;
            row.IsHitTestVisible = false;
            return row;
        }

        Popup? sub = null;
        if (entry.Sub is { } menu)
        {
            var arrow = new TextBlock { Text = "\uE76C", FontFamily = Symbols, FontSize = 10, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(arrow, 3);
            grid.Children.Add(arrow);
            var card = new Border
            {
                Child = List(menu, new List<Popup>()), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(SystemTheme.Dark ? Color.FromArgb(0xF2, 0x2B, 0x2B, 0x2B) : Color.FromArgb(0xF2, 0xF9, 0xF9, 0xF9)),
            };
            card.SetResourceReference(Border.BorderBrushProperty, "GlassRim");
            sub = new Popup
            {
                Child = card, PlacementTarget = row, Placement = PlacementMode.Right, StaysOpen = true,
                AllowsTransparency = true, HorizontalOffset = 2,
            };
            _popups.Add(sub);
        }

        row.MouseEnter += (_, _) =>
        {
            row.SetResourceReference(Border.BackgroundProperty, "GlassCardHover");
            // Moving to another row closes the submenu that was open at this level.
            foreach (var other in opened.Where(p => p != sub).ToList())
            {
                other.IsOpen = false;
                opened.Remove(other);
            }
            if (sub is { IsOpen: false })
            {
                sub.IsOpen = true;
                opened.Add(sub);
            }
        };
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        if (entry.Sub is null)
        {
            row.MouseLeftButtonUp += (_, _) => Finish(entry.Action);
        }
        return row;
    }
}
