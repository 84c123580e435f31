// The keyboard of the user32 stand-in (stubs/native/user32.c), typed by name. A chord is key
// names joined by '+', modifiers first: "F1", "Enter", "Shift+/", "Ctrl+P", "0xBF". Names:
// A-Z, 0-9, F1-F24, Enter, Esc, Tab, Backspace, Space, PageUp, PageDown, Home, End, Insert,
// Delete, Up, Down, Left, Right, Shift, Ctrl, Alt, the keys ; = , - . / ` [ \ ] ' and any
// virtual-key code in hex.
using System.Globalization;
using System.Runtime.InteropServices;

namespace ModHost;

public static class Keyboard
{
    /// <summary>How long a key is held, and then left up: longer than the mod's slowest key poll (40 ms).</summary>
    public const int HoldMs = 60;

    private static readonly Dictionary<string, int> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Backspace"] = 0x08, ["Tab"] = 0x09, ["Enter"] = 0x0D, ["Shift"] = 0x10, ["Ctrl"] = 0x11, ["Alt"] = 0x12,
        ["Esc"] = 0x1B, ["Escape"] = 0x1B, ["Space"] = 0x20, ["PageUp"] = 0x21, ["PageDown"] = 0x22, ["End"] = 0x23,
        ["Home"] = 0x24, ["Left"] = 0x25, ["Up"] = 0x26, ["Right"] = 0x27, ["Down"] = 0x28, ["Insert"] = 0x2D,
        ["Delete"] = 0x2E, [";"] = 0xBA, ["="] = 0xBB, [","] = 0xBC, ["-"] = 0xBD, ["."] = 0xBE, ["/"] = 0xBF,
        ["`"] = 0xC0, ["["] = 0xDB, ["\\"] = 0xDC, ["]"] = 0xDD, ["'"] = 0xDE,
    };

    [DllImport("user32.dll")]
    private static extern void standin_set_key(int vk, int down);

    /// <summary>The virtual key a name stands for, or 0.</summary>
    public static int Code(string name)
    {
        if (Names.TryGetValue(name, out var vk)) return vk;
        if (name.Length == 1 && char.IsAsciiLetterOrDigit(name[0])) return char.ToUpperInvariant(name[0]);
        if (name.Length > 1 && (name[0] is 'F' or 'f') && int.TryParse(name[1..], out var f) && f is >= 1 and <= 24) return 0x6F + f;
        if (name.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(name[2..], NumberStyles.HexNumber, null, out vk) && vk is > 0 and < 256) return vk;
        return 0;
    }

    /// <summary>Presses a chord: its keys go down in order, a hold apart as a hand presses them, so
    /// a poll sees the modifiers first; are held, and come up in reverse. False, with nothing
    /// pressed, when a name is unknown.</summary>
    public static bool Press(string chord)
    {
        var keys = chord.Split('+').Select(Code).ToArray();
        if (keys.Length == 0 || keys.Contains(0)) return false;
        foreach (var vk in keys)
        {
            standin_set_key(vk, 1);
            Thread.Sleep(HoldMs);
        }
        foreach (var vk in keys.Reverse()) standin_set_key(vk, 0);
        Thread.Sleep(HoldMs);
        return true;
    }
}
