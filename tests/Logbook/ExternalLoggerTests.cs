/*
 * Binds a UDP socket on loopback, saves and reloads its port through the logger settings, then
 * sends a callsign and a clear. It checks that the two XML datagrams arrive in that order.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using FT710Remote.Infrastructure;

namespace FT710Remote.Tests.Logbook;

public sealed class ExternalLoggerTests
{
    [Fact]
    public async Task TheCallsignGoesToTheLoggersUdpPortAndABlankCallClearsIt()
    {
        // Port 0 lets the system choose a free port, which is read back below.
        using var logger = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "external-logger.json");
        new ExternalLoggerSettings(SendCallsignToLog4om: true, Log4omPort: ((IPEndPoint)logger.Client.LocalEndPoint!).Port).Save(path);
        var settings = ExternalLoggerSettings.Load(path);

        Log4omRemoteControl.SetCallsign(settings.Log4omPort, "g4abc");
        Log4omRemoteControl.ClearUi(settings.Log4omPort);

        // The callsign is upper-cased inside the message.
        Assert.Equal("<RemoteControlRequest><RemoteControlMessage>SetCallsign</RemoteControlMessage><Callsign>G4ABC</Callsign></RemoteControlRequest>",
            Encoding.UTF8.GetString((await logger.ReceiveAsync()).Buffer));
        Assert.Equal("<RemoteControlRequest><RemoteControlMessage>ClearUI</RemoteControlMessage></RemoteControlRequest>",
            Encoding.UTF8.GetString((await logger.ReceiveAsync()).Buffer));
        Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
    }
}
