using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace FT710Remote.Remote;

/// <summary>
/// Finds direct hosts on the LAN: one UDP datagram, <see cref="Request"/>, broadcast to port
/// 47101; each host answers the sender with its port, station id and name as JSON, and its
/// address is where the answer came from.
/// </summary>
public static class DirectRemoteDiscovery
{
    public const int Port = 47101;
    internal const string Request = "FT710REMOTE-DISCOVER 1";

    internal sealed record Answer(int Port, string StationId, string Name);

    public static Task<IReadOnlyList<DirectRemoteDiscoveredHost>> ScanAsync() =>
        ScanAsync(new IPEndPoint(IPAddress.Broadcast, Port), TimeSpan.FromSeconds(1.5));

    /// <summary>Asks <paramref name="target"/> and gathers the answers that come within <paramref name="listen"/>.</summary>
    internal static async Task<IReadOnlyList<DirectRemoteDiscoveredHost>> ScanAsync(IPEndPoint target, TimeSpan listen)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        await udp.SendAsync(Encoding.ASCII.GetBytes(Request), target);
        var found = new List<DirectRemoteDiscoveredHost>();
        using var timeout = new CancellationTokenSource(listen);
        try
        {
            while (true)
            {
                var datagram = await udp.ReceiveAsync(timeout.Token);
                Answer? answer;
                try { answer = JsonSerializer.Deserialize<Answer>(datagram.Buffer, Protocol.ProtocolJson.Options); }
                catch (JsonException) { continue; }
                var host = datagram.RemoteEndPoint.Address.ToString();
                if (answer is not null && !found.Any(h => h.Host == host && h.Port == answer.Port))
                    found.Add(new DirectRemoteDiscoveredHost(host, answer.Port, answer.StationId, answer.Name));
            }
        }
        catch (OperationCanceledException) { }
        return found;
    }

    /// <summary>This computer's IPv4 addresses on the networks that are up, loopback left out.</summary>
    public static IEnumerable<IPAddress> LanAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
}
