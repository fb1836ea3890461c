using System.Diagnostics;
using TargetFlow.Ble;
using TargetFlow.Capture;
using TargetFlow.Models;
using TargetFlow.State;
using TargetFlow.Stubs;
using Xunit;

namespace TargetFlow.Tests;

public class MacroPlayerTests : IDisposable
{
    /// <summary>
    /// A fresh state file per test instance keeps tests from sharing saved state.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"targetflow-{Guid.NewGuid()}.json");
    private readonly DongleManager _dongles;
    private readonly MacroPlayer _player;
    private readonly SimulatedDongle _mac;

    public MacroPlayerTests()
    {
        var radio = new SimulatedRadio();
        _dongles = new DongleManager(new AppState(_file), radio);
        _player = new MacroPlayer(_dongles);
        _mac = radio.PowerOn("Mac");
    }

    public void Dispose() => File.Delete(_file);

    [Fact]
    public async Task Every_command_of_the_reference_arrives_as_the_target_sees_it()
    {
        const string script = """
            STRINGLN hi
            STRING
              a b
            END_STRING
            LOOP 2
              STRING x
              LOOP 2
                STRING y
              END_LOOP
            END_LOOP
            STRING z
            REPEAT 2
            CTRL ALT DELETE
            GUI r
            VOLUME_UP
            MOUSE_MOVE 100 -50
            MOUSE_CLICK RIGHT
            MOUSE_SCROLL -3
            ALTCODE 233
            FROBNICATE now
            STRING !
            """;

        await _player.Run(new Macro { Script = script }, _mac.Id);

        // "hi\n" from STRINGLN, the block keeps its two-space indent, the loops give xyy twice,
        // REPEAT replays STRING z for three z's, ALTCODE 233 types é, and the unknown command is
        // skipped without ending the script.
        Assert.Equal("hi\n  a bxyyxyyzzzé!", _mac.Text);
        // The chord arrives as one press carrying both modifier bits.
        Assert.Contains(((byte)(KeycodeMap.LeftCtrl | KeycodeMap.LeftAlt), (byte)0x4C), _mac.Presses);
        Assert.Contains((KeycodeMap.LeftGui, (byte)0x15), _mac.Presses);
        Assert.Equal(new ushort[] { 0xE9 }, _mac.MediaKeys);
        // The pointer starts at screen centre and moves relatively: +100 across, -50 down.
        Assert.Equal((SimulatedDongle.ScreenWidth / 2 + 100, SimulatedDongle.ScreenHeight / 2 - 50), (_mac.X, _mac.Y));
        Assert.Equal(new byte[] { 2 }, _mac.Clicks);
        Assert.Equal(-3, _mac.Wheel);
        Assert.False(_player.IsRunning);
    }

    [Fact]
    public async Task A_script_file_is_played_instead_of_the_inline_script_and_a_missing_one_plays_nothing()
    {
        var path = Path.Combine(Path.GetTempPath(), $"targetflow-{Guid.NewGuid()}.txt");
        await File.WriteAllTextAsync(path, "STRING from file\r\n");
        try
        {
            await _player.Run(new Macro { Script = "STRING inline", ScriptFilePath = path }, _mac.Id);
            // A missing file plays nothing, with no fallback to the inline script, so only "from
            // file" appears. The trailing CRLF types nothing.
            await _player.Run(new Macro { Script = "STRING inline", ScriptFilePath = path + ".missing" }, _mac.Id);
        }
        finally
        {
            File.Delete(path);
        }

        Assert.Equal("from file", _mac.Text);
    }

    [Fact]
    public async Task The_delays_a_script_sets_are_kept()
    {
        var clock = Stopwatch.StartNew();

        await _player.Run(new Macro { Script = "DEFAULTCHARDELAY 40\nSTRING abcde\nDEFAULT_DELAY 60\nSTRING f\nDELAY 10" }, _mac.Id);

        // Five characters at 40 ms, then two commands each followed by 60 ms, plus the 10 ms pause.
        Assert.True(clock.ElapsedMilliseconds >= 5 * 40 + 40 + 2 * 60 + 10, $"{clock.ElapsedMilliseconds} ms");
        Assert.Equal("abcdef", _mac.Text);
    }

    [Fact]
    public async Task StopAll_ends_a_long_delay_and_leaves_nothing_held()
    {
        var run = _player.Run(new Macro { Script = "STRING a\nSHIFT\nDELAY 60000\nSTRING b" }, _mac.Id);
        while (_mac.Text == "") await Task.Delay(10);
        Assert.True(_player.IsRunning);

        _player.StopAll();

        // A five-second bound shows the delay was cut short rather than waited out.
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(5000)));
        Assert.False(_player.IsRunning);
        Assert.Equal("a", _mac.Text);
        // SHIFT was held when stopped, so stopping must release every modifier and key.
        Assert.Equal((0, 0), (_mac.Modifiers, _mac.HeldKeys.Length));
    }

    [Fact]
    public async Task Typing_skips_characters_with_no_key_on_a_US_layout()
    {
        // ï and € have no US key and are dropped. CRLF becomes one newline, and the tab is typed.
        await _dongles.TypeText(_mac.Id, "naïve\tT€st\r\nok?");

        Assert.Equal("nave\tTst\nok?", _mac.Text);
    }
}
