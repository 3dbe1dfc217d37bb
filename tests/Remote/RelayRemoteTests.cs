/*
 * Tests Easy Remote through an in-process `RelayServer`. The constructor points the
 * `CONSOLE710_RELAY_URL` environment variable at it and `Dispose` clears it again. That variable
 * is process-wide, so leaving it set would affect other tests. One test pairs by share code and
 * tunes the station's radio through the client. The other saves a remembered computer's proof,
 * rejoins with it without a code and is refused after revocation.
 */
using FT710Remote.Protocol;
using FT710Remote.Remote;
using FT710Remote.Stubs;

namespace FT710Remote.Tests.Remote;

/// <summary>Easy Remote through the relay stand-in, which CONSOLE710_RELAY_URL points the program at.</summary>
public sealed class RelayRemoteTests : IDisposable
{
    private readonly RelayServer _relay = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("relay-remote-").FullName;

    public RelayRemoteTests()
    {
        Environment.SetEnvironmentVariable("CONSOLE710_RELAY_URL", _relay.Address);
        RemoteStation.ProtectCredentialsForTests();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("CONSOLE710_RELAY_URL", null);
        _relay.Dispose();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task AClientWithTheShareCodeTunesTheStationsRadio()
    {
        await using var station = new RemoteStation();
        await station.Service.GenerateCodeAsync();
        // A share code is two groups of four characters drawn from A–Z and 2–9.
        Assert.Matches("^[A-Z2-9]{4}-[A-Z2-9]{4}$", station.Service.ShareCode);
        Assert.True(station.Service.CodeExpiresAt > DateTimeOffset.UtcNow);

        var control = new RelayControlClient(null);
        // The session is created on the control client before redeeming, so it is attached when
        // the pairing completes.
        using var client = new RemoteRadioSession(control);
        var joined = await control.RedeemAsync(station.Service.ShareCode, CancellationToken.None);
        Assert.Equal(Environment.MachineName, joined.PeerName);
        Assert.True(SpinWait.SpinUntil(() => station.Service.IsPaired && client.State.Connected, RemoteStation.Wait));
        // Once redeemed, the share code is cleared on the station.
        Assert.Equal("", station.Service.ShareCode);

        client.SetMode("CW");
        client.SetFrequency('a', 7_025_500);
        // The change is checked both in the client's mirrored state and on the station's own
        // radio.
        Assert.True(SpinWait.SpinUntil(() => client.State is { VfoA: 7_025_500, Mode: "CW" }, RemoteStation.Wait));
        Assert.Equal(7_025_500, station.Radio.State.VfoA);
        Assert.Equal("CW", station.Radio.State.Mode);

        await control.DisposeAsync();
        // The station drops the pairing first and then says why.
        Assert.True(SpinWait.SpinUntil(() => !station.Service.IsPaired && station.Service.Status == "Remote disconnected",
            RemoteStation.Wait), station.Service.Status);
    }

    [Fact]
    public async Task ARememberedComputerRejoinsWithItsProofUntilTheStationRevokesIt()
    {
        var remembered = RelayRemoteSettings.Load(Path.Combine(_folder, "relay-remote.json"));
        remembered.RememberComputers = true;
        var saved = new DirectSavedStationStore(Path.Combine(_folder, "stations.json"));
        await using var station = new RemoteStation();
        // `Remembered` is set before the code is generated, with `RememberComputers` on.
        station.Service.Remembered = remembered;
        await station.Service.GenerateCodeAsync();

        var control = new RelayControlClient(null);
        using (var first = new RemoteRadioSession(control))
        {
            var granted = new TaskCompletionSource<PairingGrantMessage>();
            // The grant handler is attached before redeeming so the grant raised during pairing is
            // not missed.
            first.PairingGranted += grant => granted.TrySetResult(grant);
            await control.RedeemAsync(station.Service.ShareCode, CancellationToken.None);
            // `Upsert` returning `true` shows a new entry was written to the saved-station store.
            Assert.True(saved.Upsert(await granted.Task.WaitAsync(TimeSpan.FromSeconds(5))));
        }
        await control.DisposeAsync();
        Assert.True(SpinWait.SpinUntil(() => !station.Service.IsPaired, RemoteStation.Wait));

        var reloaded = new DirectSavedStationStore(Path.Combine(_folder, "stations.json"));
        reloaded.Load();
        var entry = Assert.Single(reloaded.Stations);
        Assert.True(entry.Internet);
        Assert.Equal(remembered.StationId, entry.StationId);
        var computer = Assert.Single(remembered.PairedClients);
        Assert.Equal(computer.ClientId, entry.ClientId);
        var secret = DirectSavedStationStore.UnprotectCredential(entry.ProtectedCredential);
        // The unprotected secret must not appear anywhere in the saved file's text.
        Assert.DoesNotContain(secret, File.ReadAllText(Path.Combine(_folder, "stations.json")));

        // No share code this time: the saved proof gets it in.
        var rejoined = await control.RejoinAsync(entry.StationId, entry.ClientId, secret, CancellationToken.None);
        Assert.Equal(Environment.MachineName, rejoined.PeerName);
        Assert.True(SpinWait.SpinUntil(() => station.Service.IsPaired, RemoteStation.Wait));
        await control.DisposeAsync();
        Assert.True(SpinWait.SpinUntil(() => !station.Service.IsPaired, RemoteStation.Wait));

        Assert.True(remembered.Revoke(entry.ClientId));
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            control.RejoinAsync(entry.StationId, entry.ClientId, secret, CancellationToken.None));
        // After `Revoke` on the station's remembered settings, the rejoin is refused and the
        // station stays unpaired.
        Assert.Contains("no longer accepts this computer", refused.Message);
        Assert.False(station.Service.IsPaired);
    }
}
