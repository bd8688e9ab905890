/*
 * A modal glass dialog that asks for one line of text, prefilled with a given value.
 */
using System.Windows;
using System.Windows.Controls;

namespace TaskNest.UI;

internal sealed class TextPrompt : Window
{
    private readonly TextBox _box;

    public TextPrompt(string title, string label, string value)
    {
        DialogKit.Prepare(this, title, 440);
        var root = GlassWindow.Dress(this);
        _box = new TextBox { Text = value, Margin = new Thickness(0, 10, 0, 0) };
        var ok = DialogKit.Accent("OK");
        // Setting DialogResult closes a dialog shown with ShowDialog and reports true. The Cancel
        // button, marked IsCancel, closes it with false on click or Esc.
        ok.Click += (_, _) => DialogResult = true;
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 20) };
        panel.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(_box);
        panel.Children.Add(DialogKit.Buttons(ok, cancel));
        root.Children.Add(panel);
        // The existing text is selected, so typing replaces it.
        Loaded += (_, _) => { _box.Focus(); _box.SelectAll(); };
    }

    public string Value => _box.Text;
}
