/*
 * Reads a keyboard shortcut as a person types it ("ctrl + alt + b") into its modifiers and the
 * Win32 virtual-key code RegisterHotKey wants, and writes it back in one canonical form
 * ("Ctrl+Alt+B"). Text that names no key gives the empty hotkey, never an exception.
 */
namespace TaskNest.Core;

/// <summary>A global shortcut: some modifiers and one key.</summary>
public readonly record struct Hotkey(bool Ctrl, bool Alt, bool Shift, bool Win, int VirtualKey, string Key)
{
    /// <summary>The named keys a shortcut uses besides letters, digits and F1-F24, with their virtual-key codes.</summary>
    private static readonly Dictionary<string, (string Name, int Code)> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Space"] = ("Space", 0x20), ["Enter"] = ("Enter", 0x0D), ["Return"] = ("Enter", 0x0D),
        ["Tab"] = ("Tab", 0x09), ["Esc"] = ("Esc", 0x1B), ["Escape"] = ("Esc", 0x1B),
        ["Backspace"] = ("Backspace", 0x08), ["Delete"] = ("Delete", 0x2E), ["Del"] = ("Delete", 0x2E),
        ["Insert"] = ("Insert", 0x2D), ["Ins"] = ("Insert", 0x2D), ["Home"] = ("Home", 0x24), ["End"] = ("End", 0x23),
        ["PageUp"] = ("PageUp", 0x21), ["PgUp"] = ("PageUp", 0x21), ["PageDown"] = ("PageDown", 0x22), ["PgDn"] = ("PageDown", 0x22),
        ["Left"] = ("Left", 0x25), ["Up"] = ("Up", 0x26), ["Right"] = ("Right", 0x27), ["Down"] = ("Down", 0x28),
        ["Pause"] = ("Pause", 0x13), ["PrintScreen"] = ("PrintScreen", 0x2C),
    };

    /// <summary>No key, so nothing to register.</summary>
    public bool IsEmpty => VirtualKey == 0;

    /// <summary>The shortcut in any case and spacing; the empty hotkey for anything that is not one.</summary>
    public static Hotkey Parse(string? text)
    {
        bool ctrl = false, alt = false, shift = false, win = false;
        (string Name, int Code)? key = null;
        foreach (var part in (text ?? "").Split('+', StringSplitOptions.TrimEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control": ctrl = true; break;
                case "alt": alt = true; break;
                case "shift": shift = true; break;
                case "win" or "windows": win = true; break;
                default:
                    // A second key, or a word that names none, makes the whole text no shortcut.
                    if (key is not null || KeyOf(part) is not { } found)
                    {
                        return default;
                    }
                    key = found;
                    break;
            }
        }
        return key is { } k ? new Hotkey(ctrl, alt, shift, win, k.Code, k.Name) : default;
    }

    private static (string Name, int Code)? KeyOf(string part)
    {
        var upper = part.ToUpperInvariant();
        // Letters and digits are their own virtual-key codes.
        if (upper.Length == 1 && (upper[0] is >= 'A' and <= 'Z' || upper[0] is >= '0' and <= '9'))
        {
            return (upper, upper[0]);
        }
        // F1 is 0x70, and the rest follow it up to F24.
        if (upper.Length > 1 && upper[0] == 'F' && int.TryParse(upper[1..], out var n) && n is >= 1 and <= 24 && upper[1] != '0')
        {
            return (upper, 0x6F + n);
        }
        return Named.TryGetValue(part, out var named) ? named : null;
    }

    /// <summary>Modifiers in a fixed order, then the key; "" for the empty hotkey.</summary>
    public override string ToString()
    {
        if (IsEmpty)
        {
            return "";
        }
        var parts = new List<string>();
        if (Ctrl) parts.Add("Ctrl");
        if (Alt) parts.Add("Alt");
        if (Shift) parts.Add("Shift");
        if (Win) parts.Add("Win");
        parts.Add(Key);
        return string.Join('+', parts);
    }
}
