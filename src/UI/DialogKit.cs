/*
 * Shared setup for the small dialogs: fixed width with height taken from the content, centred,
 * topmost, following the system theme, plus a right-aligned button row and an accent default
 * button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TaskNest.UI;

internal static class DialogKit
{
    public static void Prepare(Window window, string title, double width)
    {
        window.Title = title;
        window.ThemeMode = ThemeMode.System;
        window.Width = width;
        window.SizeToContent = SizeToContent.Height;
        window.ResizeMode = ResizeMode.NoResize;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.Topmost = true;
        window.FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
    }

    public static StackPanel Buttons(params Button[] buttons)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        // Each button gets a minimum width of 96 and an 8 DIP left gap, so the row keeps even
        // spacing while the whole row stays right-aligned.
        foreach (var b in buttons) { b.MinWidth = 96; b.Margin = new Thickness(8, 0, 0, 0); row.Children.Add(b); }
        return row;
    }

    public static Button Accent(string text)
    {
        var button = new Button { Content = text, IsDefault = true };
        // A resource reference, so the style is looked up from the window's resources when the
        // button is shown.
        button.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
        return button;
    }
}
