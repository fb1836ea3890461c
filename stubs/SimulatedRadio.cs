// STAND-IN for devices: the Bluetooth radio and the dongles (Pico W boards that act as a USB
// keyboard and mouse on their target computer). The tests build DongleManager on it. A simulated
// dongle decodes each packet it receives into what its target computer would see: text typed on a
// US layout, pointer position, buttons, wheel, media keys and identify blinks.
using System.Text;
using TargetFlow.Ble;

namespace TargetFlow.Stubs;

public sealed class SimulatedRadio : IDongleRadio
{
    private readonly List<SimulatedDongle> _dongles = new();
    private bool _scanning;

    public event Action<Guid, string>? DongleFound;
    public event Action<Guid>? DongleLost;
    public event Action<string>? RadioStateChanged;

    public string State { get; private set; } = "On";

    public void StartScanning()
    {
        _scanning = true;
        RadioStateChanged?.Invoke(State);
        foreach (var dongle in _dongles.ToList()) Advertise(dongle);
    }

    /// <summary>A dongle is powered on; it advertises while it is not connected.</summary>
    public SimulatedDongle PowerOn(string name, bool refusesConnection = false)
    {
        var dongle = new SimulatedDongle(name) { RefusesConnection = refusesConnection };
        _dongles.Add(dongle);
        Advertise(dongle);
        return dongle;
    }

    public void Advertise(SimulatedDongle dongle)
    {
        if (_scanning && State == "On" && !dongle.Connected) DongleFound?.Invoke(dongle.Id, dongle.Name);
    }

    /// <summary>The connection breaks (unplugged, out of range).</summary>
    public void Drop(SimulatedDongle dongle)
    {
        dongle.Connected = false;
        DongleLost?.Invoke(dongle.Id);
    }

    /// <summary>The user switches the radio; off drops every connection.</summary>
    public void Switch(string state)
    {
        State = state;
        if (state != "On") _dongles.Where(d => d.Connected).ToList().ForEach(Drop);
        RadioStateChanged?.Invoke(state);
    }

    public Task Connect(Guid id)
    {
        var dongle = _dongles.Single(d => d.Id == id);
        if (State != "On") return Task.FromException(new InvalidOperationException($"Bluetooth is {State}."));
        if (dongle.RefusesConnection) return Task.FromException(new InvalidOperationException("the dongle refused."));
        dongle.Connected = true;
        return Task.CompletedTask;
    }

    public void Disconnect(Guid id) => _dongles.Single(d => d.Id == id).Connected = false;

    public Task Write(Guid id, byte[] packet)
    {
        var dongle = _dongles.Single(d => d.Id == id);
        if (dongle.Connected) dongle.Receive(packet);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _scanning = false;
        _dongles.ForEach(d => d.Connected = false);
    }
}

public sealed class SimulatedDongle
{
    // US layout from usage 0x04: the character each key types, plain and shifted (\0: none).
    private const string Plain = "abcdefghijklmnopqrstuvwxyz1234567890\n\0\b\t -=[]\\\0;'`,./";
    private const string Shifted = "ABCDEFGHIJKLMNOPQRSTUVWXYZ!@#$%^&*()\n\0\b\t _+{}|\0:\"~<>?";
    public const int ScreenWidth = 1920, ScreenHeight = 1080;

    private readonly StringBuilder _text = new();
    private string _altDigits = "";

    static SimulatedDongle() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public SimulatedDongle(string name) => Name = name;

    public Guid Id { get; } = Guid.NewGuid();
    public string Name { get; }
    public bool RefusesConnection { get; init; }
    public bool Connected { get; set; }

    public string Text { get { lock (this) return _text.ToString(); } }
    /// <summary>Every key press, with the modifiers held at that moment.</summary>
    public List<(byte Modifiers, byte Usage)> Presses { get; } = new();
    public byte Modifiers { get; private set; }
    public byte[] HeldKeys { get; private set; } = Array.Empty<byte>();
    public int X { get; private set; } = ScreenWidth / 2;
    public int Y { get; private set; } = ScreenHeight / 2;
    public byte Buttons { get; private set; }
    /// <summary>Each button press (1 left, 2 right, 4 middle, 8 and 16 side).</summary>
    public List<byte> Clicks { get; } = new();
    public int Wheel { get; private set; }
    public List<ushort> MediaKeys { get; } = new();
    public int Blinks { get; private set; }

    public void Receive(byte[] packet)
    {
        lock (this)
        {
            switch (packet[0])
            {
                case DongleManager.KeyboardReport:
                    Keyboard(packet[1], packet.Skip(3).Where(u => u != 0).ToArray());
                    break;
                case DongleManager.MouseReport:
                    for (var bit = 1; bit <= 16; bit <<= 1)
                    {
                        if ((packet[1] & bit) != 0 && (Buttons & bit) == 0) Clicks.Add((byte)bit);
                    }
                    Buttons = packet[1];
                    X = Math.Clamp(X + (sbyte)packet[2], 0, ScreenWidth - 1);
                    Y = Math.Clamp(Y + (sbyte)packet[3], 0, ScreenHeight - 1);
                    Wheel += (sbyte)packet[4];
                    break;
                case DongleManager.ConsumerReport:
                    var usage = (ushort)(packet[1] | packet[2] << 8);
                    if (usage != 0) MediaKeys.Add(usage);
                    break;
                case DongleManager.IdentifyReport:
                    Blinks++;
                    break;
            }
        }
    }

    private void Keyboard(byte modifiers, byte[] keys)
    {
        var alt = (modifiers & 0x44) != 0;
        foreach (var usage in keys.Except(HeldKeys))
        {
            Presses.Add((modifiers, usage));
            if (alt && usage is >= 0x59 and <= 0x62) _altDigits += usage == 0x62 ? '0' : (char)('1' + usage - 0x59);
            else if ((modifiers & ~0x22) == 0 && usage >= 0x04 && usage - 0x04 < Plain.Length)
                Type(((modifiers & 0x22) != 0 ? Shifted : Plain)[usage - 0x04]);
        }
        if (!alt && _altDigits != "")
        {
            // Windows reads an Alt code with a leading 0 in the ANSI code page, else in the OEM one.
            var code = (byte)int.Parse(_altDigits);
            Type(Encoding.GetEncoding(_altDigits[0] == '0' ? 1252 : 437).GetString(new[] { code })[0]);
            _altDigits = "";
        }
        (Modifiers, HeldKeys) = (modifiers, keys);
    }

    private void Type(char c)
    {
        if (c == '\b' && _text.Length > 0) _text.Length--;
        else if (c is not ('\0' or '\b')) _text.Append(c);
    }
}
