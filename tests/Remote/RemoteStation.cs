/*
 * Builds the station end of the remote tests: a RadioService over mock transports with a simulated
 * scope, plus the StationRemoteService that serves it, and DirectPair, which wires that station to
 * a loopback Direct Remote host and a paired client. DirectPair.StartAsync runs the setup in a
 * fixed order: protect credentials, load settings, start the host, start the station service on
 * the host's options, issue a pairing code, then pair. It waits until both sides report the link
 * before returning. Disposal undoes the setup from the client inwards to the host.
 */
using System.Net;
using System.Net.Sockets;
using FT710Remote.Audio;
using FT710Remote.Cat;
using FT710Remote.Protocol;
using FT710Remote.Radio;
using FT710Remote.Remote;
using FT710Remote.Stubs.Scope;

namespace FT710Remote.Tests.Remote;

/// <summary>
/// The station side of the remote tests: the simulated FT-710 on "COM7" (so it counts as a real
/// radio), its keying port on "COM8", scope frames from the simulated reader, and the station
/// service on it.
/// </summary>
internal sealed class RemoteStation : IAsyncDisposable
{
    /// <summary>
    /// Timeout in milliseconds for the SpinWait.SpinUntil polls in these tests.
    /// </summary>
    public const int Wait = 5000;

    public RemoteStation(RemoteConnectionOptions? options = null)
    {
        var scope = new SimulatedScopeReader(7_030_000, 100_000, 7_031_000, TimeSpan.FromMilliseconds(20));
        // Each transport factory hands back a fresh MockTransport. The scope factory returns the
        // one reader built above, centred at 7.030 MHz and producing a frame every 20 ms.
        Radio = new RadioService((_, _) => new MockTransport(), _ => new MockTransport(), null, () => [], () => scope, () => true);
        // Cat and Key below read the mocks this Connect creates, so they are only usable after it
        // has run.
        Radio.Connect("COM7", cwKeyingPort: "COM8");
        Service = new StationRemoteService(Radio, new AudioBridge(), options);
    }

    public RadioService Radio { get; }
    public StationRemoteService Service { get; }
    public MockTransport Cat => Radio.MockForTesting!;
    public MockTransport Key => Radio.CwKeyingMockForTesting!;

    /// <summary>Saved credentials are DPAPI-protected on Windows; here the tests protect them with their own key.</summary>
    public static void ProtectCredentialsForTests()
    {
        // XORs each byte with one fixed byte. Doing that twice gives back the input, which is why
        // the same function can also serve as the Unprotector.
        DirectSavedStationStore.Protector = bytes => bytes.Select(b => (byte)(b ^ 0xA5)).ToArray();
        DirectSavedStationStore.Unprotector = DirectSavedStationStore.Protector;
    }

    public static int FreeUdpPort()
    {
        // Binding to port 0 lets the operating system choose a free loopback port. The using
        // disposes the socket when the method returns, so the port is unbound before the caller
        // hands it on.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    public async ValueTask DisposeAsync()
    {
        // The service is disposed before the radio is disconnected.
        await Service.DisposeAsync();
        Radio.Disconnect();
    }
}

/// <summary>A station hosting Direct Remote on loopback, and one computer paired with it.</summary>
internal sealed class DirectPair : IAsyncDisposable
{
    private DirectPair(DirectRemoteHost host, RemoteStation station, RelayControlClient control, RemoteRadioSession client,
        RemoteConnectionOptions options, DirectSessionResponse session) =>
        (Host, Station, Control, Client, Options, Session) = (host, station, control, client, options, session);

    public DirectRemoteHost Host { get; }
    public RemoteStation Station { get; }
    public RelayControlClient Control { get; }
    public RemoteRadioSession Client { get; }
    public RemoteConnectionOptions Options { get; }
    public DirectSessionResponse Session { get; }

    public static async Task<DirectPair> StartAsync(string folder)
    {
        RemoteStation.ProtectCredentialsForTests();
        var settings = DirectRemoteSettings.Load(Path.Combine(folder, "direct-remote.json"));
        var host = new DirectRemoteHost(settings, IPAddress.Loopback, RemoteStation.FreeUdpPort());
        // The host's start result is the connection options the station service is built with.
        var station = new RemoteStation(await host.StartAsync(0));
        await station.Service.StartDirectAsync(settings.StationId, settings.StationName);
        // The pairing code is generated only after the station service has started; it is then
        // used by PairDirectAsync below.
        host.GeneratePairingCode();
        // The client reaches the host over wss on the port the host reports.
        var options = new RemoteConnectionOptions(new Uri($"wss://127.0.0.1:{host.Port}"), null, true, true);
        var control = new RelayControlClient(options);
        var client = new RemoteRadioSession(control);
        var session = await control.PairDirectAsync(host.PairingCode, CancellationToken.None);
        // Pairing returning is not enough. The setup also waits until the station reports it is
        // paired and the client reports it is connected, or fails after RemoteStation.Wait.
        Assert.True(SpinWait.SpinUntil(() => station.Service.IsPaired && client.State.Connected, RemoteStation.Wait));
        return new DirectPair(host, station, control, client, options, session);
    }

    public async ValueTask DisposeAsync()
    {
        // Teardown is the reverse of StartAsync: client, control link, station, then host.
        Client.Dispose();
        await Control.DisposeAsync();
        await Station.DisposeAsync();
        await Host.DisposeAsync();
    }
}
