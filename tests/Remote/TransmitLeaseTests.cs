/*
 * Checks the station's transmit leases from both ends. Over a paired Direct Remote link, a remote
 * tune must take a lease, heartbeats must keep it, and letting go must end it with TX0. A failed
 * microphone start must come back to the client as a readable error. Driven directly,
 * TransmitLeaseManager must refuse a second lease, end one whose heartbeats stop, and end one that
 * reaches the saved transmit limit. Each test works in its own temporary folder.
 */
using System.Collections.Concurrent;
using FT710Remote.Infrastructure;
using FT710Remote.Protocol;
using FT710Remote.Radio;
using FT710Remote.Remote;

namespace FT710Remote.Tests.Remote;

public sealed class TransmitLeaseTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("transmit-lease-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task ARemoteTuneIsGrantedKeptByHeartbeatsAndReleased()
    {
        await using var pair = await DirectPair.StartAsync(_folder);
        var station = pair.Station;

        pair.Client.Tune();
        // A tune both takes a lease and sets the tuner state to 3. The command log must also show
        // AC003.
        Assert.True(SpinWait.SpinUntil(() => station.Service.PttLeaseActive && station.Radio.State.Tuner == 3, RemoteStation.Wait));
        Assert.Contains("AC003;", station.Cat.CommandLog);
        // Longer than a lease lives without heartbeats: the client's keep it.
        await Task.Delay(TransmitLeaseManager.HeartbeatTimeout * 1.5);
        // The client's last error is the failure message, so an unexpected drop shows why.
        Assert.True(station.Service.PttLeaseActive, pair.Client.State.LastError);

        pair.Client.SetPtt(false);
        // Only the most recent TX command counts, so the test passes once the last keying command
        // is TX0.
        Assert.True(SpinWait.SpinUntil(() => !station.Service.PttLeaseActive &&
            station.Cat.CommandLog.LastOrDefault(c => c is "TX0;" or "TX1;") == "TX0;", RemoteStation.Wait));
    }

    [Fact]
    public async Task ATransmitTheMicrophoneCantStartSaysWhy()
    {
        await using var pair = await DirectPair.StartAsync(_folder);
        await using var media = new RemoteMediaSession(pair.Client, pair.Options, null);
        // Joined as the main view model joins them.
        pair.Client.PrepareTransmitAsync = media.PrimeTransmitAsync;
        pair.Client.EndTransmit = media.StopTransmit;
        pair.Client.MicrophoneStatus = () => media.MicrophoneStatus;

        // Here there is no sound device to open.
        pair.Client.SetPtt(true);
        string? notice = null;
        // The notice is captured inside the poll, so the exact text is asserted on the value that
        // ended the wait.
        Assert.True(SpinWait.SpinUntil(() => (notice = pair.Client.State.LastError)?.StartsWith("Could not start") == true, RemoteStation.Wait));
        Assert.StartsWith("Could not start transmitting: microphone unavailable: ", notice);
    }

    [Fact]
    public void ALeaseEndsWithoutHeartbeatsAndAtTheStationsLimit()
    {
        // Points the limit setting at the test folder and saves a limit of 1 before the manager is
        // built.
        RemoteTransmitLimitSetting.SettingsPath = Path.Combine(_folder, "remote-transmit-limit.json");
        RemoteTransmitLimitSetting.Save(1);
        var radio = new RadioService();
        radio.Connect(mock: true);
        // A "minute" of 1.5 s: the limit falls after the heartbeat timeout.
        using var leases = new TransmitLeaseManager(radio, () => true, owned: false) { Minute = TimeSpan.FromSeconds(1.5) };
        // Collects only the statuses that end a transmission, so each TryTake below waits for one
        // lease to stop.
        var ended = new BlockingCollection<TransmitStatusMessage>();
        leases.StatusChanged += status => { if (!status.Transmitting) ended.Add(status); };

        Assert.True(leases.TryAcquire(1, tune: false, out _));
        Assert.True(radio.State.Ptt);
        // While lease 1 holds, any other id is refused with this message.
        Assert.False(leases.TryAcquire(2, tune: false, out var busy));
        Assert.Equal("Another remote transmission is in progress.", busy);
        // No heartbeats are sent for lease 1. It must end on its own within 3 s with the silence
        // reason, and PTT must drop.
        Assert.True(ended.TryTake(out var silent, 3000));
        Assert.Equal((1L, "The remote computer stopped answering."), (silent.LeaseId, silent.Reason));
        Assert.False(radio.State.Ptt);

        Assert.True(leases.TryAcquire(3, tune: false, out _));
        TransmitStatusMessage? limited;
        while (!ended.TryTake(out limited, 100)) leases.Heartbeat(3);
        Assert.Equal((3L, "The station's remote transmit limit of 1 min was reached."), (limited.LeaseId, limited.Reason));
        Assert.False(radio.State.Ptt);
        radio.Disconnect();
    }
}
