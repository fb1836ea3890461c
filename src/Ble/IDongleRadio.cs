namespace TargetFlow.Ble;

/// <summary>
/// The Bluetooth radio as DongleManager sees it. Events may come on any thread.
/// A failed connection throws, with a message a user can read.
/// </summary>
public interface IDongleRadio : IDisposable
{
    /// <summary>A dongle advertised itself (id, advertised name; the name may be empty).</summary>
    event Action<Guid, string>? DongleFound;

    /// <summary>A connected dongle dropped its connection.</summary>
    event Action<Guid>? DongleLost;

    /// <summary>"On", "Off", "Disabled" or "Unavailable".</summary>
    event Action<string>? RadioStateChanged;

    void StartScanning();
    Task Connect(Guid id);
    void Disconnect(Guid id);

    /// <summary>Writes one packet to a connected dongle; packets to one dongle arrive in order.</summary>
    Task Write(Guid id, byte[] packet);
}
