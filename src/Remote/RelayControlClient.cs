using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using FT710Remote.Protocol;

namespace FT710Remote.Remote;

/// <summary>
/// The control socket to the internet relay or to a direct host: one WebSocket of JSON
/// <see cref="ControlEnvelope"/>s. Each join (register, redeem, rejoin, pair, sign in) opens a
/// fresh socket, sends its request and waits for the answer; after that every envelope that
/// arrives is raised as <see cref="MessageReceived"/>. DisposeAsync closes the socket, and the
/// same instance can join again afterwards.
/// </summary>
internal sealed class RelayControlClient : IAsyncDisposable
{
    /// <summary>The relay's address is not the program's to name: a placeholder until CONSOLE710_RELAY_URL gives one.</summary>
    internal const string DefaultRelay = "wss://relay.example";

    private readonly RemoteConnectionOptions? _options;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _receiving;
    private volatile bool _handshakeComplete;

    /// <param name="options">A direct host's address and trust; null for the relay defaults.</param>
    public RelayControlClient(RemoteConnectionOptions? options) => _options = options;

    public event Action<ControlEnvelope>? MessageReceived;
    public event Action<string>? Disconnected;

    public bool IsConnected => _socket?.State == WebSocketState.Open;
    /// <summary>The join was answered; the session is live.</summary>
    public bool HandshakeComplete => _handshakeComplete && IsConnected;

    /// <summary>The relay's address, reread on every use; or the direct host's.</summary>
    internal static Uri Endpoint(RemoteConnectionOptions? options) =>
        options?.Endpoint ?? new Uri(Environment.GetEnvironmentVariable("CONSOLE710_RELAY_URL") ?? DefaultRelay);

    internal static ClientWebSocket NewSocket(RemoteConnectionOptions? options)
    {
        var socket = new ClientWebSocket();
        if (options is not null) socket.Options.RemoteCertificateValidationCallback = options.Validate;
        return socket;
    }

    public async Task<RegisterStationResponse> RegisterStationAsync(CancellationToken cancellationToken, string? stationId) =>
        Answer<RegisterStationResponse>(await JoinAsync("/relay/control", "station.register",
            new StationRegistration(stationId, Environment.MachineName), "station.registered", cancellationToken));

    /// <returns>The station's token for its media legs.</returns>
    public async Task<string> RegisterDirectStationAsync(string stationId, string stationName, CancellationToken cancellationToken) =>
        Answer<RegisterStationResponse>(await JoinAsync("/direct/control", "station.register",
            new StationRegistration(stationId, stationName), "station.registered", cancellationToken)).StationToken;

    public async Task<RedeemResponse> RedeemAsync(string code, CancellationToken cancellationToken) =>
        Answer<RedeemResponse>(await JoinAsync("/relay/control", "client.redeem",
            new JoinRequest(Environment.MachineName, Code: code), "client.session", cancellationToken));

    /// <summary>Joins a station that remembered this computer: the secret never leaves it, only a proof over a fresh nonce.</summary>
    public async Task<RedeemResponse> RejoinAsync(string stationId, string clientId, string secret, CancellationToken cancellationToken)
    {
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        var proof = RelayRemoteSettings.Proof(SHA256.HashData(Convert.FromBase64String(secret)), nonce);
        return Answer<RedeemResponse>(await JoinAsync("/relay/control", "client.rejoin",
            new JoinRequest(Environment.MachineName, StationId: stationId, ClientId: clientId, Nonce: nonce, Proof: proof),
            "client.session", cancellationToken));
    }

    public async Task<DirectSessionResponse> PairDirectAsync(string code, CancellationToken cancellationToken) =>
        Answer<DirectSessionResponse>(await JoinAsync("/direct/control", "client.pair",
            new JoinRequest(Environment.MachineName, Code: new string(code.Where(char.IsDigit).ToArray())),
            "client.session", cancellationToken));

    public async Task<DirectSessionResponse> AuthenticateDirectAsync(string clientId, string credential, CancellationToken cancellationToken) =>
        Answer<DirectSessionResponse>(await JoinAsync("/direct/control", "client.authenticate",
            new JoinRequest(Environment.MachineName, ClientId: clientId, Credential: credential),
            "client.session", cancellationToken));

    public async Task SendAsync(ControlEnvelope envelope, CancellationToken cancellationToken = default)
    {
        var socket = _socket;
        if (socket is not { State: WebSocketState.Open }) throw new InvalidOperationException("Not connected to the station.");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, ProtocolJson.Options);
        await _sendGate.WaitAsync(cancellationToken);
        try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken); }
        finally { _sendGate.Release(); }
    }

    private static T Answer<T>(ControlEnvelope reply) =>
        reply.Read<T>() ?? throw new InvalidDataException("The answer to the join was incomplete.");

    private async Task<ControlEnvelope> JoinAsync(string path, string type, object request, string answer,
        CancellationToken cancellationToken)
    {
        await DisposeAsync();
        var socket = NewSocket(_options);
        try
        {
            await socket.ConnectAsync(new Uri(Endpoint(_options), path), cancellationToken);
            _socket = socket;
            await SendAsync(ControlEnvelope.Create(type, request), cancellationToken);
            var reply = await ReceiveAsync(socket, cancellationToken)
                ?? throw new IOException(socket.CloseStatusDescription is { Length: > 0 } why ? why : "The connection was closed.");
            if (reply.Type == "error")
                throw new InvalidOperationException(reply.Read<ErrorMessage>()?.Message ?? "The request was refused.");
            if (reply.Type != answer) throw new InvalidDataException("Unexpected answer: " + reply.Type);
            _handshakeComplete = true;
            var receiving = _receiving = new CancellationTokenSource();
            _ = Task.Run(() => ReceiveLoopAsync(socket, receiving.Token), CancellationToken.None);
            return reply;
        }
        catch
        {
            await DisposeAsync();
            socket.Dispose();
            throw;
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken token)
    {
        string reason;
        try
        {
            while (await ReceiveAsync(socket, token) is { } envelope) MessageReceived?.Invoke(envelope);
            reason = socket.CloseStatusDescription is { Length: > 0 } why ? why : "The connection was closed.";
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or JsonException or OperationCanceledException or ObjectDisposedException)
        {
            reason = ex.Message;
        }
        // A close of our own (DisposeAsync) is no disconnect to report.
        if (!ReferenceEquals(_socket, socket)) return;
        _handshakeComplete = false;
        Disconnected?.Invoke(reason);
    }

    /// <summary>The next whole text message as an envelope; null once the other side closes.</summary>
    private static async Task<ControlEnvelope?> ReceiveAsync(ClientWebSocket socket, CancellationToken token)
    {
        using var message = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, token);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) break;
        }
        return JsonSerializer.Deserialize<ControlEnvelope>(message.ToArray(), ProtocolJson.Options);
    }

    public async ValueTask DisposeAsync()
    {
        var socket = _socket;
        _socket = null;
        _handshakeComplete = false;
        var receiving = _receiving;
        _receiving = null;
        if (socket is not null) await CloseAsync(socket);
        receiving?.Cancel();
        receiving?.Dispose();
        socket?.Dispose();
    }

    /// <summary>Tells the other side the socket is closing, waiting at most a second.</summary>
    internal static async Task CloseAsync(WebSocket socket)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            if (socket.State == WebSocketState.Open)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closed", timeout.Token);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException
            or InvalidOperationException) { }
    }
}
