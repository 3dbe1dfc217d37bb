/*
 * Runs an HTTPS server that accepts WebSockets and relays traffic between one station peer and one
 * client peer. The first envelope on /direct/control sets the role. A loopback station.register
 * becomes the station; client.pair or client.authenticate is checked by Admit before the
 * connection becomes the client. PumpAsync then forwards control envelopes both ways. Media legs
 * at /direct/{station|client}/{audio|scope} present their peer's token, and each binary frame goes
 * to the other peer's matching leg. _gate guards the two peer slots and the paired-client list;
 * StartAsync stops any earlier run first, and a UDP loop answers LAN scans with the port and
 * station identity.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using FT710Remote.Protocol;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace FT710Remote.Remote;

/// <summary>
/// Direct Remote's gateway: a wss server on the user's port, with the station's own self-signed
/// certificate, holding one room: this computer's station service (which joins on loopback) and
/// one client at a time. A client joins with the 6-digit pairing code, which pairs it (a client id
/// and a credential it keeps), or with that credential later. Every other control envelope, and
/// every media frame, passes to the other side, as the internet relay does. A UDP responder on
/// 47101 answers LAN scans.
/// </summary>
internal sealed class DirectRemoteHost : IAsyncDisposable
{
    /// <summary>
    /// Applied by GeneratePairingCode; Admit compares the expiry with the current UTC time.
    /// </summary>
    private static readonly TimeSpan PairingCodeLifetime = TimeSpan.FromMinutes(10);

    private readonly DirectRemoteSettings _settings;
    /// <summary>
    /// IPAddress.Any unless given; the server, the discovery socket and Endpoint all use it.
    /// </summary>
    private readonly IPAddress _listenAddress;
    private readonly int _discoveryPort;
    /// <summary>
    /// Guards _station, _client and _settings.PairedClients; sends and socket aborts happen after
    /// it is released.
    /// </summary>
    private readonly object _gate = new();
    private WebApplication? _app;
    private UdpClient? _discovery;
    /// <summary>
    /// At most one of each; a new station or client takes the slot and the previous one is aborted.
    /// </summary>
    private Peer? _station, _client;

    /// <param name="listenAddress">Where to listen; every address when null.</param>
    /// <param name="discoveryPort">The LAN scan's port; 47101 when null.</param>
    public DirectRemoteHost(DirectRemoteSettings settings, IPAddress? listenAddress, int? discoveryPort)
    {
        _settings = settings;
        _listenAddress = listenAddress ?? IPAddress.Any;
        _discoveryPort = discoveryPort ?? DirectRemoteDiscovery.Port;
    }

    /// <summary>
    /// True from the moment StartAsync stores _app until StopAsync clears it.
    /// </summary>
    public bool IsListening => _app is not null;
    public bool DiscoveryActive => _discovery is not null;
    /// <summary>
    /// The port actually bound, read back after start, so a request for port 0 shows the real one.
    /// </summary>
    public int Port { get; private set; }
    /// <summary>
    /// When listening on every address, shows the first up, non-loopback IPv4 address, or loopback
    /// when there is none.
    /// </summary>
    public string Endpoint =>
        $"{(IPAddress.Any.Equals(_listenAddress) ? DirectRemoteDiscovery.LanAddresses().FirstOrDefault() ?? IPAddress.Loopback : _listenAddress)}:{Port}";
    /// <summary>
    /// Empty means no code is active; Admit only accepts a six-character code.
    /// </summary>
    public string PairingCode { get; private set; } = "";
    public DateTimeOffset? PairingCodeExpiresAt { get; private set; }

    /// <summary>
    /// A copy taken under the lock, so callers can enumerate it while clients pair or are revoked.
    /// </summary>
    public IReadOnlyList<DirectPairedClient> PairedClients
    {
        get { lock (_gate) return _settings.PairedClients.ToList(); }
    }

    /// <summary>A new code for the next computer to pair, good for ten minutes and one pairing.</summary>
    public void GeneratePairingCode()
    {
        // The upper bound is exclusive, so values run 0 to 999999; D6 pads with zeros, e.g. 4217
        // becomes "004217", giving the six characters Admit requires.
        PairingCode = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        PairingCodeExpiresAt = DateTimeOffset.UtcNow + PairingCodeLifetime;
    }

    /// <summary>Forgets a paired computer and drops it if it is connected now.</summary>
    public bool Revoke(string clientId)
    {
        Peer? connected;
        lock (_gate)
        {
            // A count of 0 means the id was unknown, so nothing is saved or aborted; once the
            // entry is gone, client.authenticate fails for that id.
            if (_settings.PairedClients.RemoveAll(c => c.ClientId == clientId) == 0) return false;
            // Only the connected client with this id is dropped; it is aborted after the lock is
            // released and the settings are saved.
            connected = _client?.ClientId == clientId ? _client : null;
        }
        _settings.Save();
        connected?.Abort();
        return true;
    }

    /// <summary>Starts listening (port 0 takes a free one) and returns how the station service reaches the host on loopback.</summary>
    public async Task<RemoteConnectionOptions> StartAsync(int port)
    {
        // A restart first drops the old server, the peers and the discovery socket.
        await StopAsync();
        var certificate = Certificate();
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        // The empty builder with UseKestrelCore adds only Kestrel: one HTTPS endpoint using the
        // station certificate.
        builder.WebHost.UseKestrelCore().ConfigureKestrel(kestrel =>
            kestrel.Listen(_listenAddress, port, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        app.UseWebSockets();
        // Every request goes to HandleAsync; there is no routing.
        app.Run(HandleAsync);
        await app.StartAsync();
        _app = app;
        // After start, the server's address carries the real port, which is needed when port 0 was
        // requested.
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Port = new Uri(address).Port;
        // Started only after Port is set, because the scan answer carries Port.
        StartDiscovery();
        // The station service connects on loopback and pins this certificate, with any-certificate
        // acceptance and key learning both off; ControlAsync only lets a loopback caller register
        // as the station.
        return new RemoteConnectionOptions(new Uri($"wss://127.0.0.1:{Port}"),
            RemoteConnectionOptions.PinOf(certificate), allowAnyCertificate: false, allowPublicKeyLearn: false);
    }

    public async Task StopAsync()
    {
        // Disposing the socket ends the responder's pending receive, and the loop catches the
        // exception that results.
        _discovery?.Dispose();
        _discovery = null;
        Peer? station, client;
        // Takes both peers and clears both slots in one step, so StationAsync and ClientAsync find
        // their slot changed and return without sending disconnect notices.
        lock (_gate) (station, client, _station, _client) = (_station, _client, null, null);
        station?.Abort();
        client?.Abort();
        var app = _app;
        // Cleared before the awaits, so IsListening turns false at once.
        _app = null;
        if (app is null) return;
        await app.StopAsync();
        await app.DisposeAsync();
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    /// <summary>The host's certificate, made once and kept (protected) in the settings so paired clients' pins stay good.</summary>
    private X509Certificate2 Certificate()
    {
        // The stored value is a protected base64 PKCS#12; when it is absent, empty or unprotects
        // to an empty string, a new certificate is made.
        var saved = _settings.Certificate is { Length: > 0 } stored ? DirectSavedStationStore.UnprotectCredential(stored) : "";
        if (saved.Length == 0)
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=710 Console Direct Remote", key, HashAlgorithmName.SHA256);
            // A P-256 ECDSA key, valid from one day back to ten years ahead, so a peer whose clock
            // runs slightly behind still sees the certificate as valid.
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            saved = Convert.ToBase64String(made.Export(X509ContentType.Pkcs12));
            // Saved once and reused on every start, so the pin the station service and clients
            // hold stays the same.
            _settings.Certificate = DirectSavedStationStore.ProtectCredential(saved);
            _settings.Save();
        }
        // Loaded with a null password, matching the export above.
        return X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(saved), null);
    }

    private void StartDiscovery()
    {
        // If the port is taken, discovery stays off (DiscoveryActive is false) while the server
        // keeps running.
        try { _discovery = new UdpClient(new IPEndPoint(_listenAddress, _discoveryPort)) { EnableBroadcast = true }; }
        catch (SocketException) { _discovery = null; return; }
        var udp = _discovery;
        _ = Task.Run(async () =>
        {
            // The reply is built once when the loop starts, so it carries the port, station id and
            // name as they were at that moment.
            var answer = JsonSerializer.SerializeToUtf8Bytes(
                new DirectRemoteDiscovery.Answer(Port, _settings.StationId, _settings.StationName), ProtocolJson.Options);
            try
            {
                while (true)
                {
                    var datagram = await udp.ReceiveAsync();
                    // Only a datagram that exactly matches the request text is answered, and the
                    // reply goes to its sender; anything else is ignored.
                    if (Encoding.ASCII.GetString(datagram.Buffer) == DirectRemoteDiscovery.Request)
                        await udp.SendAsync(answer, datagram.RemoteEndPoint);
                }
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
        });
    }

    private async Task HandleAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            // Plain HTTP requests get 400 and nothing else.
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        var path = context.Request.Path.Value ?? "";
        // The socket is disposed when HandleAsync returns, that is, when the control or media
        // handler below finishes; any other path closes it at once.
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var link = new Link(socket);
        if (path == "/direct/control")
            await ControlAsync(link, context.Connection.RemoteIpAddress);
        else if (path.Split('/') is ["", "direct", var role, var leg] && role is "station" or "client" && leg is "audio" or "scope")
            await MediaAsync(link, role == "station", leg == "audio", context.Request.Query["token"].ToString());
    }

    private async Task ControlAsync(Link link, IPAddress? remote)
    {
        // The first envelope decides the role; it is null if the socket closes or the JSON is bad,
        // and then the connection ends.
        var request = await link.ReceiveAsync();
        if (request is null) return;
        if (request.Type == "station.register")
        {
            // The station service is this computer's own; nobody on the network may take its place.
            if (remote is null || !IPAddress.IsLoopback(remote))
            {
                await link.SendAsync(ControlEnvelope.Create("error", new ErrorMessage("Only this computer's station can register.")));
                return;
            }
            await StationAsync(link);
            return;
        }
        // Every request type other than station.register is read as a JoinRequest; an unknown type
        // reaches Admit and is refused there.
        var join = request.Read<JoinRequest>();
        string? clientId = null, credential = null;
        Peer? station;
        lock (_gate) station = _station;
        // Refusals are checked in this order: an unreadable request, then no station registered,
        // then Admit's checks.
        var refusal = join is null ? "The request was not understood."
            : station is null ? "The station is not ready. Try again in a moment."
            : Admit(request.Type, join, out clientId, out credential);
        if (refusal is not null)
        {
            await link.SendAsync(ControlEnvelope.Create("error", new ErrorMessage(refusal)));
            return;
        }
        // Admit sets both out values whenever it returns null, so the null-forgiving operators
        // hold.
        await ClientAsync(link, join!.ClientName, clientId!, credential!);
    }

    /// <summary>Checks a pairing code or a credential; null lets the client in.</summary>
    private string? Admit(string type, JoinRequest join, out string? clientId, out string? credential)
    {
        clientId = credential = null;
        if (type == "client.pair")
        {
            lock (_gate)
            {
                // This needs an active six-character code that has not expired; a null expiry
                // compares as false, and the comparison takes the same time however many digits
                // match.
                var good = PairingCode.Length == 6 && PairingCodeExpiresAt > DateTimeOffset.UtcNow && join.Code is { Length: 6 } code &&
                           CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(code), Encoding.ASCII.GetBytes(PairingCode));
                if (!good) return "The pairing code is wrong or has expired. Ask the station for a new one.";
                // One code pairs one computer.
                PairingCode = "";
                PairingCodeExpiresAt = null;
                // The 32 random bytes are sent once as the credential; only their base64 SHA-256
                // hash is stored.
                var secret = RandomNumberGenerator.GetBytes(32);
                clientId = Guid.NewGuid().ToString("N");
                credential = Convert.ToBase64String(secret);
                _settings.PairedClients.Add(new DirectPairedClient(clientId, join.ClientName,
                    Convert.ToBase64String(SHA256.HashData(secret)), DateTimeOffset.UtcNow));
            }
            // Saved outside the lock, as in Revoke.
            _settings.Save();
            return null;
        }
        if (type == "client.authenticate")
        {
            DirectPairedClient? paired;
            lock (_gate) paired = _settings.PairedClients.FirstOrDefault(c => c.ClientId == join.ClientId);
            byte[] secret;
            // Malformed base64 becomes an empty secret, which is hashed and compared like any
            // other.
            try { secret = Convert.FromBase64String(join.Credential ?? ""); }
            catch (FormatException) { secret = []; }
            if (paired is null || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(secret), Convert.FromBase64String(paired.SecretHash)))
                return "This computer is no longer paired with the station. Pair it again with a new code.";
            clientId = paired.ClientId;
            // An empty credential tells the client in client.session that it has no new secret, so
            // it keeps the one it has.
            credential = "";
            return null;
        }
        return "Unknown request: " + type;
    }

    private async Task StationAsync(Link link)
    {
        // The station has an empty ClientId; its token is what its media legs must present.
        var station = new Peer(link, Token(), "");
        Peer? previous, client;
        // A new station replaces the previous one, which is aborted; the previous StationAsync
        // then finds the slot changed and returns quietly.
        lock (_gate) (previous, client, _station) = (_station, _client, station);
        previous?.Abort();
        // A MaxValue expiry means the registration never expires.
        await link.SendAsync(ControlEnvelope.Create("station.registered", new RegisterStationResponse("", station.Token, DateTimeOffset.MaxValue)));
        // Runs until the station's control socket closes, forwarding each envelope to whichever
        // client is present at that moment.
        await PumpAsync(station, () => { lock (_gate) return _client; });
        lock (_gate)
        {
            // If this station was already replaced or stopped, the new owner of the slot handles
            // the client.
            if (_station != station) return;
            (_station, client, _client) = (null, _client, null);
        }
        station.Abort();
        if (client is null) return;
        await client.Control.SendAsync(ControlEnvelope.Create("peer.disconnected", new ErrorMessage("The station stopped hosting.")));
        client.Abort();
    }

    private async Task ClientAsync(Link link, string name, string clientId, string credential)
    {
        var client = new Peer(link, Token(), clientId);
        Peer? previous, station;
        lock (_gate) (previous, station, _client) = (_client, _station, client);
        // A computer that joins takes the place of the one before it.
        if (previous is not null && station is not null)
        {
            // The replaced client's ClientAsync will find the slot changed and send nothing, so
            // the station is told here instead.
            previous.Abort();
            await station.Control.SendAsync(ControlEnvelope.Create("peer.disconnected", new ErrorMessage("Another computer connected.")));
        }
        // Gives the client its id, its credential (the new secret after pairing, empty after
        // authentication), the station's name and id, and the token for its media legs.
        await link.SendAsync(ControlEnvelope.Create("client.session", new DirectSessionResponse(clientId, credential,
            _settings.StationName, _settings.StationId, client.Token)));
        if (station is not null)
            await station.Control.SendAsync(ControlEnvelope.Create("session.paired", new SessionPairedResponse(name)));
        await PumpAsync(client, () => { lock (_gate) return _station; });
        lock (_gate)
        {
            // If this client was replaced or the host stopped, nothing more is sent from here.
            if (_client != client) return;
            (_client, station) = (null, _station);
        }
        client.Abort();
        if (station is not null)
            await station.Control.SendAsync(ControlEnvelope.Create("peer.disconnected", new ErrorMessage("The remote computer disconnected.")));
    }

    /// <summary>Passes every envelope from <paramref name="from"/> to whoever is on the other side at the time.</summary>
    private static async Task PumpAsync(Peer from, Func<Peer?> to)
    {
        // Envelopes are forwarded unchanged; when no one is on the other side they are dropped,
        // not queued.
        while (await from.Control.ReceiveAsync() is { } envelope)
            if (to() is { } peer) await peer.Control.SendAsync(envelope);
    }

    private async Task MediaAsync(Link link, bool station, bool audio, string token)
    {
        Peer? owner;
        lock (_gate) owner = station ? _station : _client;
        // The token must match the current owner's, so legs presenting a replaced peer's token are
        // closed.
        if (owner is null || token != owner.Token) return;
        // Stored on the peer so the other side's MediaAsync can find it; a second leg of the same
        // kind replaces the first.
        if (audio) owner.Audio = link; else owner.Scope = link;
        var buffer = new byte[64 * 1024];
        while (await link.ReceiveFrameAsync(buffer) is { } length)
        {
            Peer? other;
            // The other side is looked up for every frame, so a replacement takes effect at once;
            // frames with no matching leg are dropped.
            lock (_gate) other = station ? _client : _station;
            if ((audio ? other?.Audio : other?.Scope) is { } target) await target.SendFrameAsync(buffer.AsMemory(0, length));
        }
    }

    /// <summary>
    /// 24 random bytes, giving 48 hex characters.
    /// </summary>
    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    /// <summary>One side of the room: its control socket, its media legs and its session token.</summary>
    private sealed class Peer(Link control, string token, string clientId)
    {
        public Link Control { get; } = control;
        public string Token { get; } = token;
        public string ClientId { get; } = clientId;
        public Link? Audio { get; set; }
        public Link? Scope { get; set; }

        /// <summary>
        /// Aborts without a close handshake; pending receives then fail, and ReceiveFrameAsync
        /// turns that into null, which ends the pump and media loops.
        /// </summary>
        public void Abort()
        {
            Control.Socket.Abort();
            Audio?.Socket.Abort();
            Scope?.Socket.Abort();
        }
    }

    /// <summary>A WebSocket with its sends taken one at a time.</summary>
    private sealed class Link(WebSocket socket)
    {
        /// <summary>
        /// A WebSocket allows one send at a time, and the pump, the notices and the media relay can
        /// all send on the same Link at once.
        /// </summary>
        private readonly SemaphoreSlim _send = new(1, 1);
        public WebSocket Socket { get; } = socket;

        public async Task<ControlEnvelope?> ReceiveAsync()
        {
            var buffer = new byte[64 * 1024];
            try
            {
                // Null on close, on an oversized message or on bad JSON; callers treat null as the
                // end of the connection.
                return await ReceiveFrameAsync(buffer) is { } length
                    ? JsonSerializer.Deserialize<ControlEnvelope>(buffer.AsSpan(0, length), ProtocolJson.Options)
                    : null;
            }
            catch (JsonException) { return null; }
        }

        public Task SendAsync(ControlEnvelope envelope) =>
            SendFrameAsync(JsonSerializer.SerializeToUtf8Bytes(envelope, ProtocolJson.Options), WebSocketMessageType.Text);

        public async Task SendFrameAsync(ReadOnlyMemory<byte> frame, WebSocketMessageType type = WebSocketMessageType.Binary)
        {
            await _send.WaitAsync();
            // Send failures are swallowed; the receive loop on the same socket ends the connection
            // instead.
            try { await Socket.SendAsync(frame, type, true, CancellationToken.None); }
            catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException or OperationCanceledException) { }
            finally { _send.Release(); }
        }

        /// <summary>The length of the next whole message in <paramref name="buffer"/>; null when the socket closes.</summary>
        public async Task<int?> ReceiveFrameAsync(byte[] buffer)
        {
            try
            {
                var length = 0;
                while (true)
                {
                    // Each fragment is read into the rest of the buffer, so a message that arrives
                    // in several fragments is concatenated.
                    var result = await Socket.ReceiveAsync(buffer.AsMemory(length), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) return null;
                    length += result.Count;
                    if (result.EndOfMessage) return length;
                    // A full buffer without end of message returns null, e.g. the first 64 KiB of
                    // a 70 KiB message, which ends the leg as if it had closed.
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
