using TargetFlow.Capture;
using Xunit;

namespace TargetFlow.Tests;

public class KeycodeMapTests
{
    [Fact]
    public void A_macro_hotkey_character_maps_to_the_virtual_key_it_is_typed_with()
    {
        // Letters map to one key code whatever their case, and punctuation gets its own code; a
        // character with no entry gives null rather than a guess.
        Assert.Equal(0x4B, KeycodeMap.VirtualKeyCode('k'));
        Assert.Equal(0x4B, KeycodeMap.VirtualKeyCode('K'));
        Assert.Equal(0x37, KeycodeMap.VirtualKeyCode('7'));
        Assert.Equal(0xBF, KeycodeMap.VirtualKeyCode('/'));
        Assert.Equal(0xBA, KeycodeMap.VirtualKeyCode(':'));
        Assert.Null(KeycodeMap.VirtualKeyCode('é'));
    }

    [Fact]
    public void Captured_keys_become_their_usages_and_the_keypad_Enter_is_told_apart()
    {
        Assert.Equal((byte)0x04, KeycodeMap.Usage(0x41, false));
        Assert.Equal((byte)0x28, KeycodeMap.Usage(0x0D, false));
        // The same virtual key 0x0D becomes 0x58 when flagged extended, so keypad Enter stays
        // distinct from main Enter (0x28).
        Assert.Equal((byte)0x58, KeycodeMap.Usage(0x0D, true));
        Assert.Equal((byte)0x45, KeycodeMap.Usage(0x7B, false)); // F12
        Assert.Equal(KeycodeMap.RightAlt, KeycodeMap.ModifierBit(0xA5));
        // Alt and GUI bits trade places on each side; Shift passes through unchanged.
        Assert.Equal((byte)(KeycodeMap.LeftGui | KeycodeMap.RightAlt | KeycodeMap.LeftShift),
            KeycodeMap.SwapAltWin(KeycodeMap.LeftAlt | KeycodeMap.RightGui | KeycodeMap.LeftShift));
    }
}
