using TargetFlow.Capture;
using TargetFlow.Models;
using TargetFlow.State;

namespace TargetFlow.Ble;

/// <summary>
/// Finds dongles, connects them and sends them input. Every packet is a report id followed by a
/// HID report: keyboard (modifiers, reserved, six usages), mouse (buttons, dx, dy, wheel as signed
/// bytes), consumer (16-bit usage, little-endian) or identify (no payload).
/// State changes are made on the thread that built the manager.
/// </summary>
public sealed class DongleManager : IDisposable
{
    public const byte KeyboardReport = 1, MouseReport = 2, ConsumerReport = 3, IdentifyReport = 4;

    private readonly AppState _state;
    private readonly IDongleRadio _radio;
    private readonly SynchronizationContext? _context;
    private readonly HashSet<Guid> _connected = new();
    // Dongles the user disconnected: they are not connected again by auto-connect until the user
    // asks for them.
    private readonly HashSet<Guid> _heldBack = new();

    public DongleManager(AppState state) : this(state, new WindowsDongleRadio())
    {
    }

    public DongleManager(AppState state, IDongleRadio radio)
    {
        _state = state;
        _radio = radio;
        _context = SynchronizationContext.Current;
        radio.DongleFound += (id, name) => OnOwnThread(() => Found(id, name));
        radio.DongleLost += id => OnOwnThread(() => Lost(id));
        radio.RadioStateChanged += s => OnOwnThread(() => _state.BluetoothState = s);
        radio.StartScanning();
    }

    private void OnOwnThread(Action action)
    {
        if (_context is null || _context == SynchronizationContext.Current) action();
        else _context.Post(_ => action(), null);
    }

    private void Found(Guid id, string name)
    {
        _state.AddDongle(id, name);
        var dongle = _state.Dongles.First(d => d.Id == id);
        if (_state.AutoConnect && dongle.State == DongleConnectionState.Disconnected && !_heldBack.Contains(id))
        {
            _ = Connect(id, manual: false);
        }
    }

    private void Lost(Guid id)
    {
        lock (_connected) _connected.Remove(id);
        _state.SetDongleState(id, DongleConnectionState.Disconnected, null);
    }

    /// <summary>
    /// Connecting, then Connected or Disconnected with the reason in LastError. Auto-connect never
    /// asks for a dongle the user disconnected, so connecting one is the user asking for it again:
    /// the hold is lifted and auto-connect reconnects it after a drop.
    /// </summary>
    public async Task Connect(Guid id, bool manual)
    {
        _heldBack.Remove(id);
        var dongle = _state.Dongles.FirstOrDefault(d => d.Id == id);
        if (dongle is null || dongle.State != DongleConnectionState.Disconnected) return;
        _state.SetDongleState(id, DongleConnectionState.Connecting, null);
        try
        {
            await _radio.Connect(id);
        }
        catch (Exception e)
        {
            _state.SetDongleState(id, DongleConnectionState.Disconnected, $"Could not connect: {e.Message}");
            return;
        }
        lock (_connected) _connected.Add(id);
        _state.SetDongleState(id, DongleConnectionState.Connected, null);
    }

    public void Disconnect(Guid id)
    {
        _heldBack.Add(id);
        lock (_connected) _connected.Remove(id);
        _radio.Disconnect(id);
        _state.SetDongleState(id, DongleConnectionState.Disconnected, null);
    }

    /// <summary>Makes the dongle blink.</summary>
    public Task Identify(Guid id) => Send(id, new[] { IdentifyReport });

    /// <summary>Keyboard report: modifier bits and up to six pressed usages (an empty list releases all).</summary>
    public void SendKeyboard(Guid id, byte modifiers, IReadOnlyList<byte> usages)
    {
        var packet = new byte[9];
        packet[0] = KeyboardReport;
        packet[1] = modifiers;
        for (var i = 0; i < Math.Min(6, usages.Count); i++) packet[3 + i] = usages[i];
        _ = Send(id, packet);
    }

    /// <summary>Mouse report; a move or wheel beyond a signed byte goes out as several reports.</summary>
    public void SendMouse(Guid id, byte buttons, int dx, int dy, int wheel)
    {
        do
        {
            var (x, y, w) = (Math.Clamp(dx, -127, 127), Math.Clamp(dy, -127, 127), Math.Clamp(wheel, -127, 127));
            _ = Send(id, new[] { MouseReport, buttons, (byte)(sbyte)x, (byte)(sbyte)y, (byte)(sbyte)w });
            (dx, dy, wheel) = (dx - x, dy - y, wheel - w);
        } while (dx != 0 || dy != 0 || wheel != 0);
    }

    /// <summary>Consumer (media) usage; 0 releases it.</summary>
    public void SendConsumer(Guid id, ushort usage) =>
        _ = Send(id, new[] { ConsumerReport, (byte)usage, (byte)(usage >> 8) });

    /// <summary>Releases every key, button and media key on the dongle.</summary>
    public void ReleaseAll(Guid id)
    {
        SendKeyboard(id, 0, Array.Empty<byte>());
        SendMouse(id, 0, 0, 0, 0);
        SendConsumer(id, 0);
    }

    /// <summary>
    /// Types the text on a US layout, one press and release a character, with an optional delay
    /// (plus or minus a random jitter) after each; characters with no key are skipped.
    /// </summary>
    public async Task TypeText(Guid id, string text, int charDelayMs = 0, int jitterMs = 0,
        CancellationToken cancel = default)
    {
        foreach (var c in text)
        {
            cancel.ThrowIfCancellationRequested();
            if (KeycodeMap.CharacterUsage(c) is not (byte usage, bool shift)) continue;
            SendKeyboard(id, shift ? KeycodeMap.LeftShift : (byte)0, new[] { usage });
            SendKeyboard(id, 0, Array.Empty<byte>());
            var delay = charDelayMs + (jitterMs > 0 ? Random.Shared.Next(-jitterMs, jitterMs + 1) : 0);
            if (delay > 0) await Task.Delay(delay, cancel);
        }
    }

    /// <summary>A packet for a dongle that is not connected is dropped.</summary>
    private Task Send(Guid id, byte[] packet)
    {
        lock (_connected)
        {
            if (!_connected.Contains(id)) return Task.CompletedTask;
        }
        return _radio.Write(id, packet);
    }

    public void Dispose()
    {
        List<Guid> connected;
        lock (_connected) connected = _connected.ToList();
        foreach (var id in connected) Disconnect(id);
        _radio.Dispose();
    }
}
