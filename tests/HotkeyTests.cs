/*
 * Tests Hotkey.Parse, which turns typed text into modifier flags plus a virtual-key code and
 * prints it back in Ctrl, Alt, Shift, Win, key order.
 */
using TaskNest.Core;

namespace TaskNest.Tests;

public class HotkeyTests
{
    [Fact]
    public void ParsesTheDefaultIntoModifiersAndAVirtualKey()
    {
        var hotkey = Hotkey.Parse("Ctrl+Alt+B");
        Assert.Equal((true, true, false, false, 0x42), (hotkey.Ctrl, hotkey.Alt, hotkey.Shift, hotkey.Win, hotkey.VirtualKey));
        Assert.Equal("Ctrl+Alt+B", hotkey.ToString());
    }

    [Fact]
    public void TakesWhatAPersonTypesInCanonicalForm()
    {
        // Surrounding spaces, any case, the alias control and the short name pgup are all
        // accepted. The output reorders the modifiers and uses canonical key names.
        Assert.Equal("Ctrl+Shift+Win+F12", Hotkey.Parse(" win + shift+CONTROL + f12 ").ToString());
        Assert.Equal(0x7B, Hotkey.Parse("win+f12").VirtualKey);
        Assert.Equal("Alt+PageUp", Hotkey.Parse("alt+pgup").ToString());
    }

    [Theory]
    [InlineData("")]
    [InlineData("Ctrl+Alt")]
    [InlineData("Ctrl+Banana")]
    [InlineData("Ctrl+A+B")]
    [InlineData("F25")]
    public void TextThatNamesNoSingleKeyIsEmpty(string text)
    {
        // Text with no key, only modifiers, an unknown key name, two keys or a function key past
        // F12 gives an empty hotkey that prints as an empty string.
        Assert.True(Hotkey.Parse(text).IsEmpty);
        Assert.Equal("", Hotkey.Parse(text).ToString());
    }
}
