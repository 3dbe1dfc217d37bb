/*
 * Tests the direct (LAN) remote host, with a `RemoteStation` serving behind it. `InitializeAsync`
 * loads settings from a temporary folder, names the station and builds a `DirectRemoteHost` on
 * loopback with a free UDP discovery port. `DisposeAsync` disposes the host before deleting the
 * folder. One test follows a computer from pairing with the six-digit code through pinned-key
 * sign-in to revocation. The other checks that a LAN scan finds the started host.
 */
using System.Net;
using System.Net.WebSockets;
using FT710Remote.Remote;

namespace FT710Remote.Tests.Remote;

public sealed class DirectRemoteTests : IAsyncLifetime
{
    private readonly string _folder = Directory.CreateTempSubdirectory("direct-remote-").FullName;
    /// <summary>
    /// Each test instance takes its own free UDP port for discovery, so the scan test queries
    /// exactly this host.
    /// </summary>
    private readonly int _discoveryPort = RemoteStation.FreeUdpPort();
    private DirectRemoteSettings _settings = null!;
    private DirectRemoteHost _host = null!;

    public Task InitializeAsync()
    {
        RemoteStation.ProtectCredentialsForTests();
        _settings = DirectRemoteSettings.Load(Path.Combine(_folder, "direct-remote.json"));
        _settings.StationName = "Shack";
        _host = new DirectRemoteHost(_settings, IPAddress.Loopback, _discoveryPort);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task AComputerPairsWithTheCodeThenSignsInOnThePinnedKeyUntilRevoked()
    {
        // `StartAsync(0)` is passed port 0; every address below is built from `_host.Port`
        // instead.
        await using var station = new RemoteStation(await _host.StartAsync(0));
        await station.Service.StartDirectAsync(_settings.StationId, _settings.StationName);
        _host.GeneratePairingCode();
        Assert.Matches("^[0-9]{6}$", _host.PairingCode);
        var address = new Uri($"wss://127.0.0.1:{_host.Port}");
        var store = new DirectSavedStationStore(Path.Combine(_folder, "stations.json"));

        // First contact: any certificate, its key learned and pinned with the station.
        var learning = new RemoteConnectionOptions(address, null, allowAnyCertificate: true, allowPublicKeyLearn: true);
        await using (var pairing = new RelayControlClient(learning))
        {
            var paired = await pairing.PairDirectAsync(_host.PairingCode, CancellationToken.None);
            Assert.Equal(("Shack", _settings.StationId), (paired.StationName, paired.StationId));
            store.Stations.Add(new DirectSavedStation
            {
                Name = paired.StationName, Host = "127.0.0.1", Port = _host.Port, StationId = paired.StationId,
                PublicKeyPin = learning.ObservedPublicKeyPin, ClientId = paired.ClientId,
                ProtectedCredential = DirectSavedStationStore.ProtectCredential(paired.PersistentCredential),
            });
            // The store is written to disk so the sign-in below exercises a reload, not the
            // in-memory list.
            store.Save();
            Assert.True(SpinWait.SpinUntil(() => station.Service.IsPaired, RemoteStation.Wait));
        }
        Assert.True(SpinWait.SpinUntil(() => !station.Service.IsPaired, RemoteStation.Wait));
        // The pairing code is cleared once used.
        Assert.Equal("", _host.PairingCode);
        Assert.Equal(Environment.MachineName, Assert.Single(_host.PairedClients).DeviceName);

        store.Load();
        var saved = Assert.Single(store.Stations);
        var credential = DirectSavedStationStore.UnprotectCredential(saved.ProtectedCredential);
        // This time the saved pin is passed and any-certificate is off, so the server's key must
        // match the pin learned at pairing.
        var control = new RelayControlClient(new RemoteConnectionOptions(address, saved.PublicKeyPin, false, true));
        var dropped = new TaskCompletionSource<string>();
        // The handler is attached before authenticating so the drop caused by `Revoke` later is
        // caught.
        control.Disconnected += reason => dropped.TrySetResult(reason);
        var session = await control.AuthenticateDirectAsync(saved.ClientId, credential, CancellationToken.None);
        Assert.Equal(saved.ClientId, session.ClientId);
        Assert.True(SpinWait.SpinUntil(() => station.Service.IsPaired, RemoteStation.Wait));

        // A server showing another key is refused in the TLS handshake.
        var otherKey = new RemoteConnectionOptions(address, Convert.ToBase64String(new byte[32]), false, true);
        await using (var impostor = new RelayControlClient(otherKey))
            await Assert.ThrowsAsync<WebSocketException>(() =>
                impostor.AuthenticateDirectAsync(saved.ClientId, credential, CancellationToken.None));

        Assert.True(_host.Revoke(saved.ClientId));
        await dropped.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(SpinWait.SpinUntil(() => !station.Service.IsPaired, RemoteStation.Wait));
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            control.AuthenticateDirectAsync(saved.ClientId, credential, CancellationToken.None));
        Assert.Contains("no longer paired", refused.Message);
        // Reloading the settings file shows the revocation was persisted, not only held in memory.
        Assert.Empty(DirectRemoteSettings.Load(Path.Combine(_folder, "direct-remote.json")).PairedClients);
    }

    [Fact]
    public async Task TheLanScanFindsTheHost()
    {
        await _host.StartAsync(0);
        Assert.True(_host.DiscoveryActive);

        var found = await DirectRemoteDiscovery.ScanAsync(new IPEndPoint(IPAddress.Loopback, _discoveryPort), TimeSpan.FromSeconds(1));

        // The scan returns exactly one host, carrying the loopback address, the host's bound port
        // and the station's ID and name.
        Assert.Equal(new DirectRemoteDiscoveredHost("127.0.0.1", _host.Port, _settings.StationId, "Shack"), Assert.Single(found));
    }
}
