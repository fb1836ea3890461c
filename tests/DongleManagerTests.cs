using TargetFlow.Ble;
using TargetFlow.Models;
using TargetFlow.State;
using TargetFlow.Stubs;
using Xunit;

namespace TargetFlow.Tests;

public class DongleManagerTests : IDisposable
{
    /// <summary>
    /// A unique file per test instance, so parallel tests never share a config.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"targetflow-{Guid.NewGuid()}.json");
    private readonly AppState _state;
    private readonly SimulatedRadio _radio = new();
    private readonly DongleManager _manager;

    public DongleManagerTests()
    {
        _state = new AppState(_file);
        _manager = new DongleManager(_state, _radio);
    }

    public void Dispose() => File.Delete(_file);

    private Dongle Listed(SimulatedDongle dongle) => _state.Dongles.Single(d => d.Id == dongle.Id);

    [Fact]
    public void A_dongle_powered_on_is_listed_connected_and_bonded_by_itself()
    {
        var dongle = _radio.PowerOn("Desk Mac");

        // Auto-connect is on by default.
        Assert.Equal(DongleConnectionState.Connected, Listed(dongle).State);
        Assert.True(dongle.Connected);
        Assert.Equal("Desk Mac", _state.DefaultName(dongle.Id));
        Assert.Contains(dongle.Id, _state.BondedDongleIds);
    }

    [Fact]
    public async Task With_auto_connect_off_a_dongle_waits_for_Connect()
    {
        _state.AutoConnect = false;
        var dongle = _radio.PowerOn("Laptop");
        Assert.Equal(DongleConnectionState.Disconnected, Listed(dongle).State);
        // A dongle that never connected is not bonded.
        Assert.Empty(_state.BondedDongleIds);

        await _manager.Connect(dongle.Id, manual: false);

        Assert.Equal(DongleConnectionState.Connected, Listed(dongle).State);
    }

    [Fact]
    public void A_refused_connection_ends_disconnected_with_the_reason()
    {
        var dongle = _radio.PowerOn("Broken", refusesConnection: true);

        Assert.Equal(DongleConnectionState.Disconnected, Listed(dongle).State);
        // LastError keeps the reason the connection failed.
        Assert.Contains("refused", Listed(dongle).LastError);
        Assert.Empty(_state.BondedDongleIds);
    }

    [Fact]
    public async Task A_dongle_the_user_disconnected_stays_disconnected_until_Connect()
    {
        var dongle = _radio.PowerOn("Desk Mac");

        _manager.Disconnect(dongle.Id);
        // A fresh advertisement would normally reconnect; a user's Disconnect blocks that.
        _radio.Advertise(dongle);
        Assert.Equal(DongleConnectionState.Disconnected, Listed(dongle).State);
        Assert.False(dongle.Connected);

        // As the Connect button calls it.
        await _manager.Connect(dongle.Id, manual: false);
        Assert.Equal(DongleConnectionState.Connected, Listed(dongle).State);
        // Asked for again, it reconnects by itself after a drop.
        _radio.Drop(dongle);
        _radio.Advertise(dongle);
        Assert.Equal(DongleConnectionState.Connected, Listed(dongle).State);
    }

    [Fact]
    public async Task Identify_makes_the_dongle_blink()
    {
        var dongle = _radio.PowerOn("Desk Mac");

        await _manager.Identify(dongle.Id);

        Assert.Equal(1, dongle.Blinks);
    }

    [Fact]
    public void A_dropped_dongle_is_marked_disconnected_and_sends_to_it_are_dropped()
    {
        var dongle = _radio.PowerOn("Desk Mac");

        _radio.Drop(dongle);
        // A send to a dropped dongle is dropped without throwing.
        _manager.SendMouse(dongle.Id, 1, 10, 0, 0);

        Assert.Equal(DongleConnectionState.Disconnected, Listed(dongle).State);
        Assert.Empty(dongle.Clicks);
    }

    [Fact]
    public void Bluetooth_state_follows_the_radio()
    {
        Assert.Equal("On", _state.BluetoothState);
        var dongle = _radio.PowerOn("Desk Mac");

        _radio.Switch("Off");

        Assert.Equal("Off", _state.BluetoothState);
        // Radio off marks every dongle disconnected.
        Assert.Equal(DongleConnectionState.Disconnected, Listed(dongle).State);
    }

    [Fact]
    public void A_long_move_is_split_into_reports_that_add_up()
    {
        var dongle = _radio.PowerOn("Desk Mac");

        // A move of -300, 200 goes out as several reports whose sum lands the pointer exactly.
        _manager.SendMouse(dongle.Id, 0, -300, 200, 0);

        Assert.Equal((SimulatedDongle.ScreenWidth / 2 - 300, SimulatedDongle.ScreenHeight / 2 + 200), (dongle.X, dongle.Y));
    }

    [Fact]
    public void State_changes_are_made_on_the_thread_that_built_the_manager()
    {
        // Posted work waits in the queue until RunAll, like a UI thread's message loop.
        var context = new QueueContext();
        SynchronizationContext.SetSynchronizationContext(context);
        try
        {
            var radio = new SimulatedRadio();
            // The manager takes the current SynchronizationContext when it is built.
            using var manager = new DongleManager(_state, radio);
            radio.StartScanning();
            var radioThread = new Thread(() => radio.PowerOn("From a radio thread"));
            radioThread.Start();
            radioThread.Join();

            // The radio thread's event has only been posted, not applied.
            Assert.Empty(_state.Dongles);
            context.RunAll();
            Assert.Equal(DongleConnectionState.Connected, _state.Dongles.Single().State);
        }
        finally
        {
            // Cleared so later tests on this thread run without the queue.
            SynchronizationContext.SetSynchronizationContext(null);
        }
    }

    /// <summary>A UI thread's queue: what is posted runs when the test says.</summary>
    private sealed class QueueContext : SynchronizationContext
    {
        private readonly Queue<(SendOrPostCallback, object?)> _posted = new();

        public override void Post(SendOrPostCallback d, object? state)
        {
            // Post is called from the radio thread while the test thread reads the queue.
            lock (_posted) _posted.Enqueue((d, state));
        }

        public void RunAll()
        {
            while (true)
            {
                (SendOrPostCallback Callback, object? State) next;
                // Each callback runs outside the lock. Anything it posts is picked up by the same
                // loop.
                lock (_posted)
                {
                    if (_posted.Count == 0) return;
                    next = _posted.Dequeue();
                }
                next.Callback(next.State);
            }
        }
    }
}
