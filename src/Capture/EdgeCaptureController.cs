using System.ComponentModel;
using TargetFlow.Ble;
using TargetFlow.Models;
using TargetFlow.State;
using TargetFlow.UI;

namespace TargetFlow.Capture;

/// <summary>
/// Capture: while local, watches the pointer for a bound screen edge and takes control of that
/// edge's dongle; while controlling, swallows local input and forwards it to the dongle. A
/// Ctrl+Alt+Win chord belongs to this PC: with a key, it runs that hotkey; let go alone, it gives
/// control back. All coordinates are physical pixels.
/// </summary>
public sealed class EdgeCaptureController
{
    private const int WmMouseMove = 0x0200, WmLButtonDown = 0x0201, WmLButtonUp = 0x0202;
    private const int WmRButtonDown = 0x0204, WmRButtonUp = 0x0205, WmMButtonDown = 0x0207;
    private const int WmMButtonUp = 0x0208, WmMouseWheel = 0x020A, WmXButtonDown = 0x020B, WmXButtonUp = 0x020C;
    private const int WheelDelta = 120;
    // With edge pressure on, this much push past the edge (in pixels, each move counting at least
    // MinPushStep) takes control.
    private const double PressureDistance = 240;
    private const double MinPushStep = 12;
    // On return the local pointer comes back this far inside the edge it left by.
    private const int ReturnInset = 40;
    // Far enough to pin the remote pointer into a corner on any screen.
    private const int SlamDistance = 8192;

    private readonly AppState _state;
    private readonly DongleManager _dongles;
    private readonly InputHooks _hooks;
    private EdgePressureOverlayWindow? _overlay;

    private Guid? _target;
    private (int X, int Y) _last;
    private (int X, int Y) _anchor;
    private (int X, int Y) _home;
    private double _restX, _restY;
    private int _wheelRest;
    private byte _localModifiers;
    private byte _buttons;
    private readonly List<byte> _keys = new();
    private (Guid Dongle, Edge Edge, string Screen)? _pressing;
    private double _pressure;
    private Chord _chord;

    /// <summary>
    /// A Ctrl+Alt+Win chord held during a takeover: Held, or Used once a key was pressed in it; Local
    /// when it was held as control was taken (the hotkey that took it): Windows saw it go down, so it
    /// sees it go up.
    /// </summary>
    private enum Chord { None, Held, Used, Local }

    public EdgeCaptureController(AppState state, DongleManager dongles) : this(state, dongles, new InputHooks())
    {
    }

    /// <summary>
    /// Runs the hotkey registered for a virtual key and modifiers (MOD_ mask), for a chord that the
    /// hook swallowed during a takeover.
    /// </summary>
    public Action<uint, uint>? RunHotkey { get; set; }

    internal EdgeCaptureController(AppState state, DongleManager dongles, InputHooks hooks)
    {
        _state = state;
        _dongles = dongles;
        _hooks = hooks;
        _state.PropertyChanged += OnStateChanged;
    }

    public void Start()
    {
        if (_state.CaptureEnabled) return;
        _hooks.Install(OnKey, OnMouse);
        _state.CaptureEnabled = true;
    }

    public void Stop()
    {
        if (!_state.CaptureEnabled) return;
        ReturnControl();
        EasePressure();
        _hooks.Uninstall();
        _state.CaptureEnabled = false;
    }

    /// <summary>Takes control of a connected dongle without crossing an edge (tray, hotkey).</summary>
    public void TakeOver(Guid id)
    {
        if (!_state.CaptureEnabled || _target == id || !IsConnected(id)) return;
        ReturnControl();
        Take(id, null, null);
    }

    private bool IsConnected(Guid id) =>
        _state.Dongles.Any(d => d.Id == id && d.State == DongleConnectionState.Connected);

    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The dongle under control disconnecting gives control back.
        if (e.PropertyName == nameof(AppState.Dongles) && _target is Guid id && !IsConnected(id)) ReturnControl();
    }

    private bool OnKey(bool down, int vk, int scanCode, bool extended)
    {
        var bit = KeycodeMap.ModifierBit(vk);
        _localModifiers = down ? (byte)(_localModifiers | bit) : (byte)(_localModifiers & ~bit);
        if (_target is not Guid id) return false;
        if (_chord == Chord.None && down && HoldsChord())
        {
            // The chord is this PC's: the dongle gets everything released and nothing more of it.
            _chord = Chord.Held;
            _keys.Clear();
            _buttons = 0;
            _dongles.ReleaseAll(id);
        }
        if (_chord != Chord.None)
        {
            var swallow = _chord != Chord.Local;
            if (swallow && down && bit == 0)
            {
                _chord = Chord.Used;
                // MOD_ALT | MOD_CONTROL | MOD_WIN, plus MOD_SHIFT.
                RunHotkey?.Invoke((uint)vk, (_localModifiers & 0x22) != 0 ? 15u : 11u);
            }
            else if (_localModifiers == 0)
            {
                // Let go with no key pressed in it: control comes back.
                if (_chord == Chord.Held) ReturnControl();
                _chord = Chord.None;
            }
            return swallow;
        }
        if (bit == 0 && KeycodeMap.Usage(vk, extended) is byte usage)
        {
            if (!down) _keys.Remove(usage);
            else if (!_keys.Contains(usage) && _keys.Count < 6) _keys.Add(usage);
        }
        var modifiers = _state.SwapOptionCommand(id) ? KeycodeMap.SwapAltWin(_localModifiers) : _localModifiers;
        _dongles.SendKeyboard(id, modifiers, _keys);
        return true;
    }

    private bool HoldsChord() =>
        (_localModifiers & 0x11) != 0 && (_localModifiers & 0x44) != 0 && (_localModifiers & 0x88) != 0;

    private bool OnMouse(int message, int x, int y, int mouseData)
    {
        if (_target is not Guid id)
        {
            if (message != WmMouseMove) return false;
            _last = (x, y);
            WatchEdges(x, y);
            // The move that took control is swallowed, or Windows would apply it after the warp.
            return _target is not null;
        }
        if (_chord is Chord.Held or Chord.Used) return true;
        switch (message)
        {
            case WmMouseMove:
                // The local pointer is held at the anchor, so each move reports anchor + delta.
                var speed = _state.Sensitivity(id);
                _restX += (x - _anchor.X) * speed;
                _restY += (y - _anchor.Y) * speed;
                var (dx, dy) = ((int)_restX, (int)_restY);
                (_restX, _restY) = (_restX - dx, _restY - dy);
                if (dx != 0 || dy != 0) _dongles.SendMouse(id, _buttons, dx, dy, 0);
                break;
            case WmMouseWheel:
                _wheelRest += (short)(mouseData >> 16);
                var notches = _wheelRest / WheelDelta;
                _wheelRest -= notches * WheelDelta;
                if (notches != 0) _dongles.SendMouse(id, _buttons, 0, 0, _state.InvertScroll(id) ? -notches : notches);
                break;
            default:
                var (button, down) = message switch
                {
                    WmLButtonDown => (1, true), WmLButtonUp => (1, false),
                    WmRButtonDown => (2, true), WmRButtonUp => (2, false),
                    WmMButtonDown => (4, true), WmMButtonUp => (4, false),
                    WmXButtonDown => ((mouseData >> 16) == 1 ? 8 : 16, true),
                    WmXButtonUp => ((mouseData >> 16) == 1 ? 8 : 16, false),
                    _ => (0, false),
                };
                if (button == 0) break;
                _buttons = down ? (byte)(_buttons | button) : (byte)(_buttons & ~button);
                _dongles.SendMouse(id, _buttons, 0, 0, 0);
                break;
        }
        return true;
    }

    /// <summary>
    /// The pointer at (or, as the hook reports it, past) an edge of its screen, on a stretch that
    /// leads off the desktop (any stretch with AllowSharedEdges), bound to a connected dongle,
    /// takes control; with edge pressure, only once the push has built up.
    /// </summary>
    private void WatchEdges(int x, int y)
    {
        // The screen under the pointer, or the nearest one when the hook reports it past the desktop.
        var screen = _state.Screens.MinBy(s => Distance(s.Frame, x, y));
        if (screen is null) return;
        var f = screen.Frame;
        foreach (var edge in EdgeExtensions.All)
        {
            var (along, push) = edge switch
            {
                Edge.Left => (y, f.MinX - x),
                Edge.Right => (y, x - (f.MaxX - 1)),
                Edge.Top => (x, f.MinY - y),
                _ => (x, y - (f.MaxY - 1)),
            };
            if (push < 0 || _state.DongleId(screen.Uuid, edge) is not Guid id || !IsConnected(id)) continue;
            if (!_state.AllowSharedEdges && !ScreenLayout.ExposedSegments(screen, edge, _state.Screens)
                    .Any(s => along >= s.Item1 && along < s.Item2)) continue;
            if (!_state.EdgePressureEnabled)
            {
                Take(id, edge, screen);
                return;
            }
            if (_pressing != (id, edge, screen.Uuid)) _pressure = 0;
            _pressing = (id, edge, screen.Uuid);
            _pressure += Math.Max(push, MinPushStep) / PressureDistance;
            if (_pressure < 1)
            {
                ShowPressure(_pressure, edge, screen, id);
                return;
            }
            PopPressure();
            Take(id, edge, screen);
            return;
        }
        EasePressure();
    }

    private static double Distance(RectD f, int x, int y) =>
        Math.Max(Math.Max(f.MinX - x, x - (f.MaxX - 1)), 0) + Math.Max(Math.Max(f.MinY - y, y - (f.MaxY - 1)), 0);

    private void Take(Guid id, Edge? edge, ScreenInfo? screen)
    {
        _target = id;
        // A chord held now took control (or, kept, moves it between dongles): letting it go keeps it.
        _chord = !HoldsChord() ? Chord.None : _chord == Chord.None ? Chord.Local : _chord;
        _keys.Clear();
        (_buttons, _restX, _restY, _wheelRest) = (0, 0, 0, 0);
        _home = edge switch
        {
            Edge.Left => (_last.X + ReturnInset, _last.Y),
            Edge.Right => (_last.X - ReturnInset, _last.Y),
            Edge.Top => (_last.X, _last.Y + ReturnInset),
            Edge.Bottom => (_last.X, _last.Y - ReturnInset),
            _ => _last,
        };
        // The local pointer waits in the middle of its screen, where no move is clipped.
        var frame = (screen ?? _state.Screens.FirstOrDefault())?.Frame;
        _anchor = frame is RectD f ? ((int)(f.MinX + f.Width / 2), (int)(f.MinY + f.Height / 2)) : _last;
        _hooks.SetCursorPos(_anchor.X, _anchor.Y);
        if (edge is Edge entered && _state.CornerSlam(id))
        {
            // The remote pointer enters on the side facing this screen; it is pinned into that
            // side's upper (or, through a top edge, lower) corner.
            var (sx, sy) = entered switch
            {
                Edge.Left => (1, -1),
                Edge.Right => (-1, -1),
                Edge.Top => (-1, 1),
                _ => (-1, -1),
            };
            _dongles.SendMouse(id, 0, sx * SlamDistance, sy * SlamDistance, 0);
        }
        _state.SetTakeover(new Takeover(id, edge, screen?.Uuid));
    }

    /// <summary>Releases every key and button on the dongle and gives control back to this PC.</summary>
    private void ReturnControl()
    {
        if (_target is not Guid id) return;
        _target = null;
        _keys.Clear();
        _buttons = 0;
        _dongles.ReleaseAll(id);
        _hooks.SetCursorPos(_home.X, _home.Y);
        _last = _home;
        _state.SetTakeover(null);
    }

    // The overlay is WPF: it is only touched once edge pressure has shown it.

    private void ShowPressure(double progress, Edge edge, ScreenInfo screen, Guid id)
    {
        _overlay ??= new EdgePressureOverlayWindow();
        _overlay.Show(progress, edge, screen, Palette.Color(id));
    }

    private void PopPressure()
    {
        _pressing = null;
        _overlay?.Pop();
    }

    /// <summary>The pointer backed off: the push starts again from nothing.</summary>
    private void EasePressure()
    {
        if (_pressing is null) return;
        _pressing = null;
        HidePressure();
    }

    private void HidePressure() => _overlay?.Hide();
}
