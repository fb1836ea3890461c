using TargetFlow.Ble;
using TargetFlow.Capture;
using TargetFlow.Models;
using TargetFlow.State;
using TargetFlow.Stubs;
using Xunit;

namespace TargetFlow.Tests;

public class CaptureTests : IDisposable
{
    /// <summary>
    /// wParam values the low-level mouse hook receives.
    /// </summary>
    private const int MouseMove = 0x0200, LeftDown = 0x0201, LeftUp = 0x0202, Wheel = 0x020A;
    private const int VkLeftCtrl = 0xA2, VkLeftAlt = 0xA4, VkLeftWin = 0x5B, VkLeftShift = 0xA0, VkC = 0x43, VkV = 0x56;

    private static readonly ScreenInfo Main = new("main", "Main", new RectD(0, 0, 1920, 1080));
    /// <summary>
    /// Right starts where Main ends at x=1920, so Main's right edge is shared and its left edge is
    /// not.
    /// </summary>
    private static readonly ScreenInfo Right = new("right", "Right", new RectD(1920, 0, 1920, 1080));

    private readonly string _file = Path.Combine(Path.GetTempPath(), $"targetflow-{Guid.NewGuid()}.json");
    private readonly AppState _state;
    private readonly SimulatedRadio _radio = new();
    private readonly FakeHooks _hooks = new();
    private readonly EdgeCaptureController _capture;
    private readonly SimulatedDongle _mac;
    private readonly List<Takeover?> _takeovers = new();

    public CaptureTests()
    {
        // Screens are set before the controller is built, so edges are known from the first move.
        _state = new AppState(_file) { Screens = new List<ScreenInfo> { Main, Right } };
        var dongles = new DongleManager(_state, _radio);
        // Auto-connect is on by default, so the dongle is connected before the binding and capture
        // start.
        _mac = _radio.PowerOn("Mac");
        _state.SetBinding("main", Edge.Left, _mac.Id);
        _state.TakeoverChanged += t => _takeovers.Add(t);
        _capture = new EdgeCaptureController(_state, dongles, _hooks);
        _capture.Start();
    }

    public void Dispose() => File.Delete(_file);

    /// <summary>
    /// A handler returning true means the event was swallowed rather than passed to Windows.
    /// </summary>
    private bool Move(int x, int y) => _hooks.Mouse!(MouseMove, x, y, 0);
    private bool Key(bool down, int vk) => _hooks.Key!(down, vk, 0, false);

    [Fact]
    public void Crossing_a_bound_edge_takes_control_and_forwards_input_to_that_dongle()
    {
        Assert.True(_state.CaptureEnabled);
        // x=10 is inside the screen; only x=0 lies on the bound left edge.
        Assert.False(Move(10, 500));
        Assert.True(Move(0, 500));

        Assert.Equal(new Takeover(_mac.Id, Edge.Left, "main"), _takeovers.Single());
        Assert.Equal("Mac", _state.ActiveMode);
        // The local cursor is parked at Main's centre: 1920/2, 1080/2.
        Assert.Equal((960, 540), _hooks.Cursor);
        // The local pointer is held at the centre: each move reports centre + delta, and is swallowed.
        Assert.True(Move(960 - 30, 540 + 20));
        Assert.True(_hooks.Mouse!(LeftDown, 930, 560, 0));
        _hooks.Mouse!(LeftUp, 930, 560, 0);
        // The wheel delta sits in the high word. 240 is two notches of 120, hence Wheel 2.
        _hooks.Mouse!(Wheel, 930, 560, 240 << 16);
        Assert.True(Key(true, VkC));
        Key(false, VkC);

        Assert.Equal((960 - 30, 540 + 20), (_mac.X, _mac.Y));
        // 1 is the left button's bit.
        Assert.Equal(new byte[] { 1 }, _mac.Clicks);
        Assert.Equal(2, _mac.Wheel);
        Assert.Equal("c", _mac.Text);
    }

    [Fact]
    public void The_dongle_settings_scale_moves_reverse_the_wheel_and_swap_Alt_and_Win()
    {
        _state.SetSensitivity(0.5, _mac.Id);
        _state.SetInvertScroll(true, _mac.Id);
        _state.SetSwapOptionCommand(true, _mac.Id);
        Move(0, 500);

        Move(960 + 41, 540);
        Move(960 + 1, 540);
        _hooks.Mouse!(Wheel, 960, 540, 120 << 16);
        Key(true, VkLeftAlt);
        Key(true, VkC);

        // 20.5 + 0.5 pixels: the fractions add up instead of being lost.
        Assert.Equal(960 + 21, _mac.X);
        // 120 is one notch, reversed by InvertScroll.
        Assert.Equal(-1, _mac.Wheel);
        // With the swap, Left Alt is sent as Left GUI, and C goes out as HID usage 0x06.
        Assert.Equal((KeycodeMap.LeftGui, (byte)0x06), _mac.Presses.Single());
    }

    [Fact]
    public void A_shared_or_unbound_edge_or_a_disconnected_dongle_takes_nothing()
    {
        _state.SetBinding("main", Edge.Right, _mac.Id);
        Move(1919, 500); // Right edge of Main, against the Right screen
        Move(2000, 0); // Top edge of Right, unbound
        // After the drop, even the bound left edge takes nothing.
        _radio.Drop(_mac);
        Move(0, 500);

        Assert.Empty(_takeovers);
        Assert.Equal("Local", _state.ActiveMode);
    }

    [Fact]
    public void With_shared_edges_allowed_the_edge_between_screens_takes_control()
    {
        _state.SetBinding("main", Edge.Right, _mac.Id);
        _state.AllowSharedEdges = true;

        Move(1919, 500);

        Assert.Equal(Edge.Right, _takeovers.Single()?.Edge);
    }

    [Fact]
    public void Ctrl_Alt_Win_pressed_and_let_go_releases_everything_and_returns_control()
    {
        Move(0, 500);
        _hooks.Mouse!(LeftDown, 960, 540, 0);
        Key(true, VkLeftCtrl);
        Key(true, VkLeftAlt);
        // Modifiers are forwarded while the chord is still incomplete.
        Assert.NotEqual(0, _mac.Modifiers);

        Assert.True(Key(true, VkLeftWin));
        // The chord is this PC's: the dongle has everything released at once, control stays until it is let go.
        Assert.Equal((0, 0, 0), (_mac.Modifiers, _mac.HeldKeys.Length, _mac.Buttons));
        Assert.Equal("Mac", _state.ActiveMode);
        Key(false, VkLeftWin);
        Key(false, VkLeftAlt);
        // The last key of the chord to be let go is swallowed too.
        Assert.True(Key(false, VkLeftCtrl));

        Assert.Null(_takeovers.Last());
        Assert.Equal("Local", _state.ActiveMode);
        Assert.Equal((0, 0, 0), (_mac.Modifiers, _mac.HeldKeys.Length, _mac.Buttons));
        // The local pointer comes back just inside the edge it left by, and local input flows again.
        Assert.Equal((40, 500), _hooks.Cursor);
        Assert.False(Key(true, VkC));
    }

    [Fact]
    public void A_takeover_by_hotkey_stays_when_its_chord_is_let_go()
    {
        int[] chord = { VkLeftCtrl, VkLeftAlt, VkLeftWin, VkLeftShift, 0x31 };
        // Before the takeover, the chord's keys pass to Windows.
        foreach (var vk in chord) Assert.False(Key(true, vk));
        _capture.TakeOver(_mac.Id); // Ctrl-Alt-Win-Shift-1's action, from WM_HOTKEY

        // Windows saw these keys go down, so it sees them go up; the dongle gets none of them.
        foreach (var vk in chord.Reverse()) Assert.False(Key(false, vk));

        Assert.Equal(_mac.Id, _state.ActiveDongleId);
        Assert.Empty(_mac.Presses);
        Assert.True(Key(true, VkC));
        Assert.Equal("c", _mac.Text);
    }

    [Fact]
    public void During_a_takeover_Ctrl_Alt_Win_and_a_key_runs_its_hotkey_and_keeps_control()
    {
        var ran = new List<(uint, uint, Guid?)>();
        _capture.RunHotkey = (vk, modifiers) => ran.Add((vk, modifiers, _state.ActiveDongleId));
        Move(0, 500);
        Key(true, VkC);

        int[] chord = { VkLeftCtrl, VkLeftAlt, VkLeftWin, VkV };
        foreach (var vk in chord) Assert.True(Key(true, vk));
        // A pointer move while the chord is held is swallowed and not forwarded.
        Assert.True(Move(960 + 50, 540));
        foreach (var vk in chord.Reverse()) Assert.True(Key(false, vk));

        // 11 = MOD_ALT (1) | MOD_CONTROL (2) | MOD_WIN (8), the RegisterHotKey modifier flags. The
        // hotkey runs while the dongle is still active.
        Assert.Equal(((uint)VkV, 11u, (Guid?)_mac.Id), ran.Single());
        Assert.Equal(_mac.Id, _state.ActiveDongleId);
        // Nothing of the chord reached the dongle, the pointer move in it neither.
        Assert.Equal((0, 0, 960), (_mac.Modifiers, _mac.HeldKeys.Length, _mac.X));
        Assert.Equal("c", _mac.Text);
    }

    [Fact]
    public void The_controlled_dongle_disconnecting_returns_control()
    {
        Move(0, 500);

        _radio.Drop(_mac);

        Assert.Null(_takeovers.Last());
        // Once control returns, moves pass to Windows again.
        Assert.False(Move(500, 500));
    }

    [Fact]
    public void Corner_slam_pins_the_remote_pointer_into_the_corner_on_the_entry_side()
    {
        _state.SetCornerSlam(true, _mac.Id);

        Move(0, 500);

        // Entered through this screen's left edge: the remote screen lies to the left, so its
        // pointer comes in on its right side.
        Assert.Equal((SimulatedDongle.ScreenWidth - 1, 0), (_mac.X, _mac.Y));
    }

    [Fact]
    public void TakeOver_works_only_while_capture_is_on()
    {
        _capture.Stop();
        _capture.TakeOver(_mac.Id);
        Assert.Empty(_takeovers);
        Assert.False(_state.CaptureEnabled);
        // Stop uninstalls the hooks.
        Assert.Null(_hooks.Mouse);

        _capture.Start();
        _capture.TakeOver(_mac.Id);

        Assert.Equal(new Takeover(_mac.Id, null, null), _takeovers.Single());
        // 970 is 10 pixels right of the centre; the move is swallowed because the takeover holds.
        Assert.True(Move(970, 540));
    }

    [Fact]
    public void Stop_returns_control()
    {
        Move(0, 500);

        _capture.Stop();

        Assert.Null(_takeovers.Last());
        Assert.False(_state.CaptureEnabled);
    }

    /// <summary>
    /// Records the handlers and the cursor position instead of installing Win32 hooks.
    /// </summary>
    private sealed class FakeHooks : InputHooks
    {
        public KeyHookHandler? Key;
        public MouseHookHandler? Mouse;
        public (int X, int Y) Cursor;

        public override void Install(KeyHookHandler onKey, MouseHookHandler onMouse) => (Key, Mouse) = (onKey, onMouse);
        public override void Uninstall() => (Key, Mouse) = (null, null);
        public override void SetCursorPos(int x, int y) => Cursor = (x, y);
    }
}
