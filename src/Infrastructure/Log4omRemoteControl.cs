using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;

namespace FT710Remote.Infrastructure;

/// <summary>
/// Log4OM's remote control over UDP: one datagram per command to Log4OM on this PC, at the port
/// set in its Remote Control connection. Each is a small UTF-8 XML request naming the command,
/// e.g. <c>&lt;RemoteControlRequest&gt;&lt;RemoteControlMessage&gt;SetCallsign&lt;/RemoteControlMessage&gt;&lt;Callsign&gt;G4ABC&lt;/Callsign&gt;&lt;/RemoteControlRequest&gt;</c>.
/// Nothing comes back; a logger that isn't running simply doesn't hear it.
/// </summary>
public static class Log4omRemoteControl
{
    /// <summary>Fills Log4OM's callsign field, as if typed there.</summary>
    public static void SetCallsign(int port, string call) =>
        Send(port, "<RemoteControlMessage>SetCallsign</RemoteControlMessage><Callsign>"
            + SecurityElement.Escape(call.Trim().ToUpperInvariant()) + "</Callsign>");

    /// <summary>Clears Log4OM's QSO entry fields between contacts.</summary>
    public static void ClearUi(int port) => Send(port, "<RemoteControlMessage>ClearUI</RemoteControlMessage>");

    private static void Send(int port, string body)
    {
        byte[] datagram = Encoding.UTF8.GetBytes("<RemoteControlRequest>" + body + "</RemoteControlRequest>");
        try
        {
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            udp.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));
        }
        catch (SocketException) { }   // nothing to tell the operator: the next change tries again
    }
}
