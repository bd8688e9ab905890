/*
 * The glass dialogs of installing. Ask offers to install this one-file copy (into a folder the
 * user may change), or, when this copy could run in place, to run it without installing. RunUpdate
 * is what a downloaded build does when started with --install: it says which version is going in
 * while Installer.Install replaces the running copy, then shuts the application down.
 */
using System.Windows;
using System.Windows.Controls;
using TaskNest.Shell;

namespace TaskNest.UI;

internal sealed class SetupWindow : Window
{
    public enum Choice { Install, Portable, Cancel }

    private Choice _choice = Choice.Cancel;

    private SetupWindow(bool offerDestination, Action? beforeInstalled)
    {
        DialogKit.Prepare(this, "Install TaskNest", 480);
        Icon = SettingsWindow.AppIcon();
        var root = GlassWindow.Dress(this);
        var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 20) };
        panel.Children.Add(new TextBlock { Text = "Install TaskNest", FontSize = 20, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock
        {
            Text = "TaskNest is installed for you alone: it gets a Start-menu entry, can start with Windows, and can be removed from Apps & features.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        });

        var folder = new TextBox { Text = Installer.InstallFolder, Margin = new Thickness(0, 0, 8, 0) };
        if (offerDestination)
        {
            var change = new Button { Content = "Change...", MinWidth = 96 };
            change.Click += (_, _) =>
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Install TaskNest in", InitialDirectory = folder.Text };
                if (dialog.ShowDialog(this) == true)
                {
                    folder.Text = Path.Combine(dialog.FolderName, "TaskNest");
                }
            };
            var row = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
            DockPanel.SetDock(change, Dock.Right);
            row.Children.Add(change);
            row.Children.Add(folder);
            panel.Children.Add(row);
        }

        var install = DialogKit.Accent("Install");
        install.Click += (_, _) =>
        {
            beforeInstalled?.Invoke();
            _choice = Installer.Install(offerDestination ? folder.Text.Trim() : null, silent: false) ? Choice.Install : Choice.Cancel;
            Close();
        };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        if (offerDestination)
        {
            panel.Children.Add(DialogKit.Buttons(install, cancel));
        }
        else
        {
            var portable = new Button { Content = "Run without installing" };
            portable.Click += (_, _) => { _choice = Choice.Portable; Close(); };
            panel.Children.Add(DialogKit.Buttons(install, portable, cancel));
        }
        root.Children.Add(panel);
    }

    /// <summary>Asks, and installs when told to; beforeInstalled runs just before the install.</summary>
    public static Choice Ask(bool offerDestination, Action? beforeInstalled = null)
    {
        var window = new SetupWindow(offerDestination, beforeInstalled);
        window.ShowDialog();
        return window._choice;
    }

    /// <summary>Puts this downloaded build in place of the installed one, with a small window saying so.</summary>
    public static void RunUpdate()
    {
        var window = new Window();
        DialogKit.Prepare(window, "Updating TaskNest", 380);
        window.Icon = SettingsWindow.AppIcon();
        // Not topmost, so a failed install's message, shown from the install's thread, comes above it.
        window.Topmost = false;
        var root = GlassWindow.Dress(window);
        var panel = new StackPanel { Margin = new Thickness(22, 20, 22, 22) };
        panel.Children.Add(new TextBlock { Text = $"Installing TaskNest {AppEnv.Version}...", FontSize = 16, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 14, 0, 0) });
        root.Children.Add(panel);
        // The install waits for the running copy to exit, so it runs off the window's thread; a
        // failure is shown before the window closes.
        window.Loaded += (_, _) => Task.Run(() => Installer.Install(null, silent: false))
            .ContinueWith(_ => window.Dispatcher.Invoke(window.Close));
        window.ShowDialog();
        Application.Current.Shutdown();
    }
}
