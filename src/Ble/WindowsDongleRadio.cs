using System.Collections.Concurrent;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;

namespace TargetFlow.Ble;

/// <summary>
/// The Windows radio (WinRT): an advertisement watcher filtered on the dongle's service, one GATT
/// connection per dongle, packets written without response to its one characteristic.
/// A dongle's id is its Bluetooth address in the first eight bytes of a Guid.
/// </summary>
public sealed class WindowsDongleRadio : IDongleRadio
{
    /// <summary>
    /// The advertisement filter and the GATT service lookup use the same UUID, so only dongles that
    /// advertise this service are reported and connected to.
    /// </summary>
    public static readonly Guid ServiceUuid = new("6b8f0001-3c2a-4d6e-9a1b-7f2e5c4d3b21");
    public static readonly Guid CharacteristicUuid = new("6b8f0002-3c2a-4d6e-9a1b-7f2e5c4d3b21");

    /// <summary>
    /// Active scanning asks devices for scan responses, where a device may carry its local name
    /// instead of in the advertisement itself.
    /// </summary>
    private readonly BluetoothLEAdvertisementWatcher _watcher = new() { ScanningMode = BluetoothLEScanningMode.Active };
    /// <summary>
    /// Close can run from the connection-status event as well as from Disconnect or Dispose;
    /// TryRemove lets exactly one of them dispose a given link.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Link> _links = new();
    private Radio? _radio;

    public event Action<Guid, string>? DongleFound;
    public event Action<Guid>? DongleLost;
    public event Action<string>? RadioStateChanged;

    private sealed class Link
    {
        public required BluetoothLEDevice Device { get; init; }
        public required GattDeviceService Service { get; init; }
        public required GattCharacteristic Characteristic { get; init; }
        /// <summary>
        /// The last queued write for this link. Every new write is chained after it, and it is only
        /// read or replaced under lock(link).
        /// </summary>
        public Task Tail = Task.CompletedTask;
    }

    public void StartScanning()
    {
        _watcher.AdvertisementFilter.Advertisement.ServiceUuids.Add(ServiceUuid);
        // LocalName can be empty; the ?? "" still hands subscribers a non-null string.
        _watcher.Received += (_, e) => DongleFound?.Invoke(IdOf(e.BluetoothAddress), e.Advertisement.LocalName ?? "");
        _watcher.Start();
        // Not awaited: the radio lookup finishes after StartScanning has returned, so the first
        // RadioStateChanged arrives later.
        _ = WatchRadio();
    }

    private async Task WatchRadio()
    {
        var radios = await Radio.GetRadiosAsync();
        // Only the first Bluetooth radio is followed. With none, "Unavailable" is reported once
        // and no state changes are watched.
        _radio = radios.FirstOrDefault(r => r.Kind == RadioKind.Bluetooth);
        if (_radio is null)
        {
            RadioStateChanged?.Invoke("Unavailable");
            return;
        }
        _radio.StateChanged += (r, _) =>
        {
            // Windows aborts the watcher while the radio is off; it scans again once the radio is on.
            if (r.State == RadioState.On && _watcher.Status != BluetoothLEAdvertisementWatcherStatus.Started) _watcher.Start();
            RadioStateChanged?.Invoke(Describe(r.State));
        };
        // Reported after subscribing, so listeners start from the current state even if it never
        // changes.
        RadioStateChanged?.Invoke(Describe(_radio.State));
    }

    /// <summary>
    /// Any state other than On, Off and Disabled is reported as "Unavailable".
    /// </summary>
    private static string Describe(RadioState state) => state switch
    {
        RadioState.On => "On",
        RadioState.Off => "Off",
        RadioState.Disabled => "Disabled",
        _ => "Unavailable",
    };

    public async Task Connect(Guid id)
    {
        var device = await BluetoothLEDevice.FromBluetoothAddressAsync(AddressOf(id))
            ?? throw new InvalidOperationException("the dongle is out of reach.");
        // Uncached reads the service table from the dongle itself rather than from what Windows
        // remembers of an earlier connection.
        var services = await device.GetGattServicesForUuidAsync(ServiceUuid, BluetoothCacheMode.Uncached);
        if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0)
        {
            // No Link owns the device yet, so it is released here before throwing.
            device.Dispose();
            throw new InvalidOperationException($"the dongle's service did not answer ({services.Status}).");
        }
        var service = services.Services[0];
        var characteristics = await service.GetCharacteristicsForUuidAsync(CharacteristicUuid, BluetoothCacheMode.Uncached);
        if (characteristics.Status != GattCommunicationStatus.Success || characteristics.Characteristics.Count == 0)
        {
            service.Dispose();
            device.Dispose();
            throw new InvalidOperationException($"the dongle's input channel is missing ({characteristics.Status}).");
        }
        // Stored before the status handler is attached, so a disconnect raised right away still
        // finds a link to close.
        _links[id] = new Link { Device = device, Service = service, Characteristic = characteristics.Characteristics[0] };
        device.ConnectionStatusChanged += (d, _) =>
        {
            // Close returns true only for the call that removed the link. DongleLost therefore
            // fires at most once, and not at all after Disconnect has already closed it.
            if (d.ConnectionStatus == BluetoothConnectionStatus.Disconnected && Close(id)) DongleLost?.Invoke(id);
        };
    }

    /// <summary>
    /// Raises no DongleLost: the link is gone before Windows reports the disconnection.
    /// </summary>
    public void Disconnect(Guid id) => Close(id);

    private bool Close(Guid id)
    {
        if (!_links.TryRemove(id, out var link)) return false;
        link.Service.Dispose();
        link.Device.Dispose();
        return true;
    }

    public Task Write(Guid id, byte[] packet)
    {
        // An unknown or already closed id drops the packet and returns a completed task.
        if (!_links.TryGetValue(id, out var link)) return Task.CompletedTask;
        // Without the lock, two writers could both read the same Tail and run their writes in
        // either order.
        lock (link)
        {
            // Chained so that packets reach the dongle in the order they were sent.
            link.Tail = link.Tail.ContinueWith(async _ =>
                await link.Characteristic.WriteValueWithResultAsync(packet.AsBuffer(), GattWriteOption.WriteWithoutResponse)).Unwrap();
            return link.Tail;
        }
    }

    /// <summary>
    /// The address goes into bytes 0-7 (little-endian) and bytes 8-15 stay zero. For example,
    /// 0x0000AABBCCDDEEFF becomes FF EE DD CC BB AA 00 00 followed by eight zeros.
    /// </summary>
    private static Guid IdOf(ulong address)
    {
        var bytes = new byte[16];
        BitConverter.GetBytes(address).CopyTo(bytes, 0);
        return new Guid(bytes);
    }

    /// <summary>
    /// Inverse of IdOf: ToByteArray returns bytes in the same order the byte[] constructor took
    /// them.
    /// </summary>
    private static ulong AddressOf(Guid id) => BitConverter.ToUInt64(id.ToByteArray(), 0);

    public void Dispose()
    {
        // Stopped first, so no DongleFound is raised while links are being torn down.
        _watcher.Stop();
        // ConcurrentDictionary.Keys is a snapshot, so Close can remove entries during the loop.
        foreach (var id in _links.Keys) Close(id);
    }
}
