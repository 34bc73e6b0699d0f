/*
 * Reads and writes the hotkey settings. A setting is text such as "Ctrl+Alt+W": the modifiers in
 * any order, then one key, named as KeyName names it, so that what Settings records from a key
 * press parses back to the same key. Unknown or missing keys give an empty hotkey, which leaves
 * that action without one.
 */
namespace NestDock;

/// <summary>A global hotkey: its modifiers and its virtual-key code (0 when empty).</summary>
public readonly record struct Hotkey(bool Ctrl, bool Alt, bool Shift, bool Win, int VirtualKey)
{
    public bool IsEmpty => VirtualKey == 0;

    /// <summary>Keys whose names aren't a letter, a digit or F1-F24.</summary>
    private static readonly Dictionary<int, string> Named = new()
    {
        [0x08] = "Backspace", [0x09] = "Tab", [0x0D] = "Enter", [0x13] = "Pause", [0x1B] = "Esc", [0x20] = "Space",
        [0x21] = "PageUp", [0x22] = "PageDown", [0x23] = "End", [0x24] = "Home",
        [0x25] = "Left", [0x26] = "Up", [0x27] = "Right", [0x28] = "Down",
        [0x2C] = "PrintScreen", [0x2D] = "Insert", [0x2E] = "Delete",
        [0x6A] = "NumMultiply", [0x6B] = "NumAdd", [0x6D] = "NumSubtract", [0x6E] = "NumDecimal", [0x6F] = "NumDivide",
        [0xBA] = ";", [0xBB] = "=", [0xBC] = ",", [0xBD] = "-", [0xBE] = ".", [0xBF] = "/", [0xC0] = "`",
        [0xDB] = "[", [0xDC] = "\\", [0xDD] = "]", [0xDE] = "'",
    };

    /// <summary>The name a virtual-key code is written with in a hotkey setting.</summary>
    public static string KeyName(int vk) => vk switch
    {
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)vk).ToString(),
        >= 0x60 and <= 0x69 => "Num" + (vk - 0x60),
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
        _ => Named.TryGetValue(vk, out var name) ? name : $"0x{vk:X2}",
    };

    /// <summary>Parses a setting such as "Ctrl+Alt+W"; anything it can't read gives an empty hotkey.</summary>
    public static Hotkey Parse(string? text)
    {
        var parts = (text ?? "").Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return default;
        bool ctrl = false, alt = false, shift = false, win = false;
        foreach (var part in parts[..^1])
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control": ctrl = true; break;
                case "alt": alt = true; break;
                case "shift": shift = true; break;
                case "win" or "windows": win = true; break;
                default: return default;
            }
        }
        var vk = KeyCode(parts[^1]);
        return vk == 0 ? default : new Hotkey(ctrl, alt, shift, win, vk);
    }

    /// <summary>The virtual-key code KeyName gives this name for, or 0.</summary>
    private static int KeyCode(string name)
    {
        if (name.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(name[2..], System.Globalization.NumberStyles.HexNumber, null, out var hex))
            return hex is > 0 and < 0x100 ? hex : 0;
        for (int vk = 1; vk < 0x100; vk++)
            if (string.Equals(KeyName(vk), name, StringComparison.OrdinalIgnoreCase))
                return vk;
        return 0;
    }
}
