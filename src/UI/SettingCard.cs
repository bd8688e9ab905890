/*
 * A settings row that stores a glyph, a header, a description and a footer as dependency
 * properties, with its main content as the ContentControl content. Header, Description and Footer
 * are typed object, so each may hold a string or an element.
 */
using System.Windows;
using System.Windows.Controls;

namespace TaskNest.UI;

/// The fluent settings row ("Icon · Title / Subtitle", and anything at all on the right),
/// the same card the About dialog's diagnostics block uses. Header and Description accept a string or an
/// element; Footer accepts either.
public sealed class SettingCard : ContentControl
{
    /// <summary>
    /// A card with no Glyph set shows a bullet character.
    /// </summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(SettingCard), new PropertyMetadata("\u2022"));
    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.Register(nameof(Header), typeof(object), typeof(SettingCard), new PropertyMetadata(null));
    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(object), typeof(SettingCard), new PropertyMetadata(null));
    /// <summary>
    /// Like Header and Description, Footer defaults to null when it is not set.
    /// </summary>
    public static readonly DependencyProperty FooterProperty =
        DependencyProperty.Register(nameof(Footer), typeof(object), typeof(SettingCard), new PropertyMetadata(null));

    public string Glyph { get => (string)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public object? Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    public object? Description { get => GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
    public object? Footer { get => GetValue(FooterProperty); set => SetValue(FooterProperty, value); }
}
