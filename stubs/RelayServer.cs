// Stands in for the internet relay that Easy Remote goes through (relay.example; CONSOLE710_RELAY_URL
// points the program here): WebSockets on 127.0.0.1. A station registers on /relay/control and
// gets a share code (alphabet, groups and lifetime from Data/relay.json) and a token; a client
// redeems the code (once, before it expires) or rejoins a station by its id, which the relay asks
// the station about (station.rejoin.request, then its station.rejoin.decision). The pair gets
// client.session and session.paired; every other envelope passes between them, peer.disconnected
// tells one side that the other left, and /relay/{station|client}/{audio|scope}?token= legs pass
// their binary frames to the other side's leg of the same kind.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FT710Remote.Stubs;

public sealed class RelayServer : IDisposable
{
    private sealed record Settings(string CodeAlphabet, int[] CodeGroups, int CodeLifetimeSeconds, int RejoinWaitSeconds);

    private sealed class Peer(Link control, string token, string name)
    {
        public Link Control { get; } = control;
        public string Token { get; } = token;
        public string Name { get; } = name;
        public Link? Audio { get; set; }
        public Link? Scope { get; set; }
        public string? StationId { get; init; }
        public string? Code { get; set; }
        public DateTimeOffset CodeExpires { get; set; }
        /// <summary>A station's client, a client's station.</summary>
        public Peer? Other { get; set; }

        public void Abort()
        {
            Control.Socket.Abort();
            Audio?.Socket.Abort();
            Scope?.Socket.Abort();
        }
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    private readonly List<Peer> _stations = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonNode?>> _rejoins = new();

    public RelayServer(int port = 0)
    {
        Port = port != 0 ? port : FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    public int Port { get; }
    /// <summary>What CONSOLE710_RELAY_URL is set to.</summary>
    public string Address => $"ws://127.0.0.1:{Port}";

    private static Settings Load() =>
        JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "relay.json")), Json)!;

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => ServeAsync(context));
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        if (!context.Request.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            context.Response.Close();
            return;
        }
        var path = context.Request.Url!.AbsolutePath;
        var token = context.Request.QueryString["token"] ?? "";
        using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        var link = new Link(socket);
        if (path == "/relay/control") await ControlAsync(link);
        else if (path.Split('/') is ["", "relay", var role, var leg] && role is "station" or "client" && leg is "audio" or "scope")
            await MediaAsync(link, role == "station", leg == "audio", token);
    }

    private async Task ControlAsync(Link link)
    {
        var request = await link.ReceiveAsync();
        var payload = request?["payload"];
        switch ((string?)request?["type"])
        {
            case "station.register":
                await StationAsync(link, (string?)payload?["stationId"], (string?)payload?["stationName"] ?? "FT-710 station");
                return;
            case "client.redeem":
                var code = Normalise((string?)payload?["code"]);
                Peer? station;
                lock (_gate)
                {
                    station = _stations.FirstOrDefault(s => s.Code is not null && Normalise(s.Code) == code && s.CodeExpires > DateTimeOffset.UtcNow);
                    // A code brings in one client.
                    if (station is not null) station.Code = null;
                }
                if (station is null) await Error(link, "The share code is wrong or has expired.");
                else await ClientAsync(link, station, (string?)payload?["clientName"] ?? "Remote computer");
                return;
            case "client.rejoin":
                await RejoinAsync(link, payload);
                return;
            default:
                await Error(link, "Unknown request.");
                return;
        }
    }

    private async Task StationAsync(Link link, string? stationId, string name)
    {
        var settings = Load();
        var station = new Peer(link, Token(), name) { StationId = stationId, Code = NewCode(settings),
            CodeExpires = DateTimeOffset.UtcNow.AddSeconds(settings.CodeLifetimeSeconds) };
        List<Peer> replaced;
        lock (_gate)
        {
            // A station that registers again by its id takes the place of its earlier registration.
            replaced = _stations.Where(s => stationId is not null && s.StationId == stationId).ToList();
            _stations.RemoveAll(replaced.Contains);
            _stations.Add(station);
        }
        foreach (var old in replaced) old.Abort();
        await link.SendAsync("station.registered", 0, new { shareCode = station.Code, stationToken = station.Token, expiresAt = station.CodeExpires });
        while (await link.ReceiveAsync() is { } envelope)
        {
            if ((string?)envelope["type"] == "station.rejoin.decision" &&
                _rejoins.TryRemove((string?)envelope["payload"]?["requestId"] ?? "", out var waiter))
                waiter.TrySetResult(envelope["payload"]);
            else if (Other(station) is { } client) await client.Control.SendAsync(envelope);
        }
        Peer? left;
        lock (_gate)
        {
            _stations.Remove(station);
            left = station.Other;
            station.Other = null;
        }
        station.Abort();
        if (left is null) return;
        await left.Control.SendAsync("peer.disconnected", 0, new { message = "The station stopped hosting." });
        left.Abort();
    }

    private async Task RejoinAsync(Link link, JsonNode? request)
    {
        Peer? station;
        lock (_gate) station = _stations.FirstOrDefault(s => s.StationId is not null && s.StationId == (string?)request?["stationId"]);
        if (station is null)
        {
            await Error(link, "The station is not online.");
            return;
        }
        var requestId = Guid.NewGuid().ToString("N");
        var decision = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _rejoins[requestId] = decision;
        await station.Control.SendAsync("station.rejoin.request", 0, new
        {
            requestId, clientId = (string?)request?["clientId"], nonce = (string?)request?["nonce"], proof = (string?)request?["proof"],
        });
        var answer = await Task.WhenAny(decision.Task, Task.Delay(TimeSpan.FromSeconds(Load().RejoinWaitSeconds))) == decision.Task
            ? decision.Task.Result : null;
        _rejoins.TryRemove(requestId, out _);
        if (answer?["accepted"]?.GetValue<bool>() == true)
            await ClientAsync(link, station, (string?)request?["clientName"] ?? "Remote computer");
        else await Error(link, (string?)answer?["reason"] ?? "The station did not answer.");
    }

    private async Task ClientAsync(Link link, Peer station, string name)
    {
        var client = new Peer(link, Token(), name) { Other = station };
        Peer? previous;
        lock (_gate) (previous, station.Other) = (station.Other, client);
        if (previous is not null)
        {
            previous.Abort();
            await station.Control.SendAsync("peer.disconnected", 0, new { message = "Another computer connected." });
        }
        await link.SendAsync("client.session", 0, new { sessionToken = client.Token, peerName = station.Name });
        await station.Control.SendAsync("session.paired", 0, new { peerName = name });
        while (await link.ReceiveAsync() is { } envelope)
            if (Other(client) is { } other) await other.Control.SendAsync(envelope);
        lock (_gate)
        {
            if (station.Other != client) return;
            station.Other = null;
        }
        client.Abort();
        await station.Control.SendAsync("peer.disconnected", 0, new { message = "The remote computer disconnected." });
    }

    private Peer? Other(Peer peer)
    {
        lock (_gate) return peer.Other?.Other == peer ? peer.Other : null;
    }

    private async Task MediaAsync(Link link, bool station, bool audio, string token)
    {
        Peer? owner;
        lock (_gate)
            owner = station
                ? _stations.FirstOrDefault(s => s.Token == token)
                : _stations.Select(s => s.Other).FirstOrDefault(c => c?.Token == token);
        if (owner is null) return;
        if (audio) owner.Audio = link; else owner.Scope = link;
        var buffer = new byte[64 * 1024];
        while (await link.ReceiveFrameAsync(buffer) is { } length)
            if (Other(owner) is { } other && (audio ? other.Audio : other.Scope) is { } target)
                await target.SendFrameAsync(buffer.AsMemory(0, length), WebSocketMessageType.Binary);
    }

    private static Task Error(Link link, string message) => link.SendAsync("error", 0, new { message });

    private static string NewCode(Settings settings) => string.Join("-", settings.CodeGroups.Select(n =>
        new string(Enumerable.Range(0, n).Select(_ => settings.CodeAlphabet[RandomNumberGenerator.GetInt32(settings.CodeAlphabet.Length)]).ToArray())));

    private static string Normalise(string? code) => (code ?? "").Replace("-", "").Replace(" ", "").ToUpperInvariant();

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        _listener.Close();
        lock (_gate)
        {
            foreach (var station in _stations) { station.Abort(); station.Other?.Abort(); }
            _stations.Clear();
        }
    }

    /// <summary>A WebSocket with its sends taken one at a time.</summary>
    private sealed class Link(WebSocket socket)
    {
        private readonly SemaphoreSlim _send = new(1, 1);
        public WebSocket Socket { get; } = socket;

        public async Task<JsonNode?> ReceiveAsync()
        {
            var buffer = new byte[64 * 1024];
            try { return await ReceiveFrameAsync(buffer) is { } length ? JsonNode.Parse(buffer.AsSpan(0, length)) : null; }
            catch (JsonException) { return null; }
        }

        public Task SendAsync(string type, long id, object payload) =>
            SendAsync(new JsonObject { ["type"] = type, ["id"] = id, ["payload"] = JsonSerializer.SerializeToNode(payload, Json) });

        public Task SendAsync(JsonNode envelope) =>
            SendFrameAsync(JsonSerializer.SerializeToUtf8Bytes(envelope, Json), WebSocketMessageType.Text);

        public async Task SendFrameAsync(ReadOnlyMemory<byte> frame, WebSocketMessageType type)
        {
            await _send.WaitAsync();
            try { await Socket.SendAsync(frame, type, true, CancellationToken.None); }
            catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException or OperationCanceledException) { }
            finally { _send.Release(); }
        }

        public async Task<int?> ReceiveFrameAsync(byte[] buffer)
        {
            try
            {
                var length = 0;
                while (true)
                {
                    var result = await Socket.ReceiveAsync(buffer.AsMemory(length), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) return null;
                    length += result.Count;
                    if (result.EndOfMessage) return length;
                    if (length == buffer.Length) return null;
                }
            }
            catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException or OperationCanceledException)
            {
                return null;
            }
        }
    }
}
