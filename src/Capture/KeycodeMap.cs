namespace TargetFlow.Capture;

/// <summary>
/// The key tables: Windows virtual keys, HID keyboard usages and modifier bits, characters on a US
/// layout, and the key names of macro scripts.
/// </summary>
public static class KeycodeMap
{
    public const byte LeftCtrl = 0x01, LeftShift = 0x02, LeftAlt = 0x04, LeftGui = 0x08;
    public const byte RightCtrl = 0x10, RightShift = 0x20, RightAlt = 0x40, RightGui = 0x80;
    private const byte KeypadEnter = 0x58;

    /// <summary>The character keys of a US layout: HID usage, plain and shifted character, virtual key.</summary>
    private static readonly List<(byte Usage, char Plain, char Shifted, int Vk)> CharacterKeys = BuildCharacterKeys();

    /// <summary>Virtual key to usage for the keys that type no character.</summary>
    private static readonly Dictionary<int, byte> OtherKeys = BuildOtherKeys();

    private static readonly Dictionary<string, byte> ScriptKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ENTER"] = 0x28, ["ESC"] = 0x29, ["ESCAPE"] = 0x29, ["BACKSPACE"] = 0x2A, ["TAB"] = 0x2B,
        ["SPACE"] = 0x2C, ["CAPSLOCK"] = 0x39, ["PRINTSCREEN"] = 0x46, ["SYSRQ"] = 0x46,
        ["SCROLLLOCK"] = 0x47, ["PAUSE"] = 0x48, ["BREAK"] = 0x48, ["INSERT"] = 0x49, ["HOME"] = 0x4A,
        ["PAGEUP"] = 0x4B, ["DELETE"] = 0x4C, ["DEL"] = 0x4C, ["END"] = 0x4D, ["PAGEDOWN"] = 0x4E,
        ["RIGHTARROW"] = 0x4F, ["RIGHT"] = 0x4F, ["LEFTARROW"] = 0x50, ["LEFT"] = 0x50,
        ["DOWNARROW"] = 0x51, ["DOWN"] = 0x51, ["UPARROW"] = 0x52, ["UP"] = 0x52, ["NUMLOCK"] = 0x53,
        ["APP"] = 0x65, ["MENU"] = 0x65,
    };

    private static readonly Dictionary<string, byte> ScriptModifiers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CTRL"] = LeftCtrl, ["CONTROL"] = LeftCtrl, ["SHIFT"] = LeftShift, ["ALT"] = LeftAlt,
        ["GUI"] = LeftGui, ["WINDOWS"] = LeftGui, ["COMMAND"] = LeftGui,
    };

    /// <summary>Consumer-page usages of the media keys.</summary>
    private static readonly Dictionary<string, ushort> MediaKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["VOLUME_UP"] = 0xE9, ["VOLUME_DOWN"] = 0xEA, ["MUTE"] = 0xE2, ["PLAY_PAUSE"] = 0xCD,
        ["MEDIA_NEXT"] = 0xB5, ["MEDIA_PREV"] = 0xB6, ["MEDIA_STOP"] = 0xB7, ["FAST_FORWARD"] = 0xB3,
        ["REWIND"] = 0xB4, ["BRIGHTNESS_UP"] = 0x6F, ["BRIGHTNESS_DOWN"] = 0x70,
    };

    private static List<(byte, char, char, int)> BuildCharacterKeys()
    {
        var keys = new List<(byte, char, char, int)>();
        for (var i = 0; i < 26; i++) keys.Add(((byte)(0x04 + i), (char)('a' + i), (char)('A' + i), 0x41 + i));
        const string digits = "1234567890", shiftedDigits = "!@#$%^&*()";
        for (var i = 0; i < 10; i++) keys.Add(((byte)(0x1E + i), digits[i], shiftedDigits[i], digits[i]));
        keys.AddRange(new (byte, char, char, int)[]
        {
            (0x28, '\n', '\n', 0x0D), (0x2B, '\t', '\t', 0x09), (0x2C, ' ', ' ', 0x20),
            (0x2D, '-', '_', 0xBD), (0x2E, '=', '+', 0xBB), (0x2F, '[', '{', 0xDB), (0x30, ']', '}', 0xDD),
            (0x31, '\\', '|', 0xDC), (0x33, ';', ':', 0xBA), (0x34, '\'', '"', 0xDE), (0x35, '`', '~', 0xC0),
            (0x36, ',', '<', 0xBC), (0x37, '.', '>', 0xBE), (0x38, '/', '?', 0xBF),
        });
        return keys;
    }

    private static Dictionary<int, byte> BuildOtherKeys()
    {
        var keys = new Dictionary<int, byte>
        {
            [0x08] = 0x2A, [0x1B] = 0x29, [0x14] = 0x39, [0x2C] = 0x46, [0x91] = 0x47, [0x13] = 0x48,
            [0x2D] = 0x49, [0x24] = 0x4A, [0x21] = 0x4B, [0x2E] = 0x4C, [0x23] = 0x4D, [0x22] = 0x4E,
            [0x27] = 0x4F, [0x25] = 0x50, [0x28] = 0x51, [0x26] = 0x52, [0x90] = 0x53, [0x6F] = 0x54,
            [0x6A] = 0x55, [0x6D] = 0x56, [0x6B] = 0x57, [0x60] = 0x62, [0x6E] = 0x63, [0xE2] = 0x64,
            [0x5D] = 0x65,
        };
        for (var i = 0; i < 12; i++)
        {
            keys[0x70 + i] = (byte)(0x3A + i); // F1-F12
            keys[0x7C + i] = (byte)(0x68 + i); // F13-F24
        }
        for (var i = 0; i < 9; i++) keys[0x61 + i] = (byte)(0x59 + i); // numpad 1-9
        return keys;
    }

    /// <summary>The virtual key that types the character on a US layout (shifted or not), else null.</summary>
    public static int? VirtualKeyCode(char c)
    {
        foreach (var key in CharacterKeys)
        {
            if (key.Plain == c || key.Shifted == c) return key.Vk;
        }
        return null;
    }

    /// <summary>The usage and shift state that type the character on a US layout, else null.</summary>
    public static (byte Usage, bool Shift)? CharacterUsage(char c)
    {
        foreach (var key in CharacterKeys)
        {
            if (key.Plain == c) return (key.Usage, false);
            if (key.Shifted == c) return (key.Usage, true);
        }
        return null;
    }

    /// <summary>The usage of a non-modifier virtual key as a low-level hook reports it, else null.</summary>
    public static byte? Usage(int vk, bool extended)
    {
        if (vk == 0x0D && extended) return KeypadEnter;
        if (OtherKeys.TryGetValue(vk, out var usage)) return usage;
        foreach (var key in CharacterKeys)
        {
            if (key.Vk == vk) return key.Usage;
        }
        return null;
    }

    /// <summary>The modifier bit of a virtual key (sided, or the plain Shift/Ctrl/Alt as left), else 0.</summary>
    public static byte ModifierBit(int vk) => vk switch
    {
        0xA2 or 0x11 => LeftCtrl,
        0xA0 or 0x10 => LeftShift,
        0xA4 or 0x12 => LeftAlt,
        0x5B => LeftGui,
        0xA3 => RightCtrl,
        0xA1 => RightShift,
        0xA5 => RightAlt,
        0x5C => RightGui,
        _ => 0,
    };

    /// <summary>Swaps the Alt and GUI bits on both sides (Option/Command by Mac key position).</summary>
    public static byte SwapAltWin(byte modifiers) =>
        (byte)((modifiers & 0x33) | ((modifiers & 0x44) << 1) | ((modifiers & 0x88) >> 1));

    /// <summary>The usage of a script key name (ENTER, F5, UPARROW ...), else null.</summary>
    public static byte? ScriptKey(string name)
    {
        if (ScriptKeys.TryGetValue(name, out var usage)) return usage;
        if (name.Length is 2 or 3 && (name[0] == 'F' || name[0] == 'f') &&
            int.TryParse(name.AsSpan(1), out var n) && n is >= 1 and <= 12) return (byte)(0x3A + n - 1);
        return null;
    }

    /// <summary>The modifier bit of a script modifier name (CTRL, SHIFT, ALT, GUI ...), else 0.</summary>
    public static byte ScriptModifier(string name) => ScriptModifiers.TryGetValue(name, out var bit) ? bit : (byte)0;

    /// <summary>The consumer usage of a script media key name, else null.</summary>
    public static ushort? MediaKey(string name) => MediaKeys.TryGetValue(name, out var usage) ? usage : null;
}
