// Stands in for a DX cluster node (telnet, line by line): it asks each client for its call, takes
// "DX <kHz> <call> <comment>" posts and sends each as a "DX de" line to the other clients, and
// answers "SH/DX [n]" with the newest spots it holds, in the node's history format. It starts
// with the spots in Data/cluster.json, aged by their minutesAgo; "BYE" ends a session.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace FT710Remote.Stubs;

public sealed class DxClusterServer : IDisposable
{
    private sealed record Spot(string Spotter, double Khz, string Call, string Comment, DateTime Utc);
    private sealed record SeedSpot(string Spotter, double Khz, string Call, string Comment, int MinutesAgo);
    private sealed record Seed(string Node, List<SeedSpot> Spots);

    private readonly TcpListener _listener;
    private readonly string _node;
    private readonly List<Spot> _spots;
    private readonly List<(string Call, StreamWriter Writer, TcpClient Client)> _clients = new();

    public DxClusterServer(int port = 0)
    {
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "cluster.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        _node = seed.Node;
        _spots = seed.Spots.Select(s => new Spot(s.Spotter, s.Khz, s.Call, s.Comment, DateTime.UtcNow.AddMinutes(-s.MinutesAgo)))
            .OrderBy(s => s.Utc).ToList();
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptAsync);
    }

    public int Port { get; }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        string call = "";
        try
        {
            Send(writer, "Welcome to " + _node + "\r\nlogin: ", false);
            call = (await reader.ReadLineAsync() ?? "").Trim().ToUpperInvariant();
            if (call.Length < 3 || !call.All(c => char.IsAsciiLetterOrDigit(c) || c == '/'))
            {
                Send(writer, "Sorry, that is not a call.");
                return;
            }
            Send(writer, $"Hello {call}, this is {_node}");
            lock (_clients) _clients.Add((call, writer, client));
            Send(writer, $"{call} de {_node} >");
            while (await reader.ReadLineAsync() is { } line)
            {
                var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                switch (words[0].ToUpperInvariant())
                {
                    case "DX" when words.Length >= 3 && double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var khz):
                        Post(new Spot(call, khz, words[2].ToUpperInvariant(), string.Join(' ', words.Skip(3)), DateTime.UtcNow), writer);
                        break;
                    case "SH/DX":
                        var count = words.Length > 1 && int.TryParse(words[1], out var n) ? n : 10;
                        List<Spot> newest;
                        lock (_spots) newest = _spots.AsEnumerable().Reverse().Take(count).ToList();
                        foreach (var s in newest)
                            Send(writer, string.Create(CultureInfo.InvariantCulture,
                                $"{s.Khz,9:0.0} {s.Call,-12} {s.Utc:d-MMM-yyyy HHmm}Z {s.Comment,-30} <{s.Spotter}>"));
                        break;
                    case "BYE" or "Q" or "QUIT":
                        return;
                    default:
                        Send(writer, "Sorry, command not understood.");
                        break;
                }
                Send(writer, $"{call} de {_node} >");
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        finally
        {
            lock (_clients) _clients.RemoveAll(c => c.Client == client);
            client.Dispose();
        }
    }

    /// <summary>Holds the spot and sends it to every other logged-in client.</summary>
    private void Post(Spot spot, StreamWriter from)
    {
        lock (_spots) _spots.Add(spot);
        var line = string.Create(CultureInfo.InvariantCulture,
            $"DX de {spot.Spotter + ":",-10}{spot.Khz,9:0.0}  {spot.Call,-12} {spot.Comment,-30} {spot.Utc:HHmm}Z");
        List<StreamWriter> others;
        // Unlike a DX cluster node, which sends a posted spot to every connected user including
        // the one who posted it, this stub leaves the poster out and sends the line only to the
        // other clients.
        lock (_clients) others = _clients.Where(c => c.Writer != from).Select(c => c.Writer).ToList();
        foreach (var writer in others)
        {
            try { Send(writer, line); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        }
    }

    private static void Send(StreamWriter writer, string text, bool line = true)
    {
        lock (writer)
        {
            if (line) writer.WriteLine(text);
            else writer.Write(text);
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        lock (_clients)
        {
            foreach (var c in _clients) c.Client.Dispose();
            _clients.Clear();
        }
    }
}
