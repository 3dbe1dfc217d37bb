using System.Net.WebSockets;
using System.Threading.Channels;

namespace FT710Remote.Remote;

/// <summary>
/// One media leg (audio or scope) to the relay or the direct host: binary WebSocket frames of
/// <see cref="Protocol.BinaryPacketCodec"/> packets, passed to the peer's leg of the same kind.
/// Sending never waits: packets queue for the socket, and the oldest go when it falls behind.
/// DisposeAsync closes the leg; the instance can connect again afterwards.
/// </summary>
internal sealed class RelayMediaClient : IAsyncDisposable
{
    /// <summary>About a second of 20 ms audio packets.</summary>
    private const int QueuedPackets = 50;

    private readonly RemoteConnectionOptions? _options;
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _running;
    private Channel<byte[]>? _outgoing;

    public RelayMediaClient(RemoteConnectionOptions? options) => _options = options;

    /// <summary>A whole frame; its bytes may be reused once the handler returns.</summary>
    public event Action<ReadOnlyMemory<byte>>? PacketReceived;
    public event Action<string>? Disconnected;

    public bool IsConnected => _socket?.State == WebSocketState.Open;

    public async Task ConnectAsync(string path, string token, CancellationToken cancellationToken)
    {
        await DisposeAsync();
        var socket = RelayControlClient.NewSocket(_options);
        try
        {
            await socket.ConnectAsync(new Uri(RelayControlClient.Endpoint(_options),
                path + "?token=" + Uri.EscapeDataString(token)), cancellationToken);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
        var outgoing = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(QueuedPackets)
            { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        var running = new CancellationTokenSource();
        (_socket, _outgoing, _running) = (socket, outgoing, running);
        _ = Task.Run(() => ReceiveLoopAsync(socket, running.Token), CancellationToken.None);
        _ = Task.Run(() => SendLoopAsync(socket, outgoing.Reader, running.Token), CancellationToken.None);
    }

    public bool TrySend(byte[] packet) => IsConnected && _outgoing?.Writer.TryWrite(packet) == true;

    private static async Task SendLoopAsync(ClientWebSocket socket, ChannelReader<byte[]> packets, CancellationToken token)
    {
        try
        {
            await foreach (var packet in packets.ReadAllAsync(token))
                await socket.SendAsync(packet, WebSocketMessageType.Binary, true, token);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            // The receive loop reports the drop.
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        string reason;
        try
        {
            while (true)
            {
                var length = 0;
                WebSocketReceiveResult result;
                do
                {
                    if (length == buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), token);
                    length += result.Count;
                } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
                if (result.MessageType == WebSocketMessageType.Close) break;
                if (result.MessageType == WebSocketMessageType.Binary) PacketReceived?.Invoke(buffer.AsMemory(0, length));
            }
            reason = socket.CloseStatusDescription is { Length: > 0 } why ? why : "The media connection was closed.";
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            reason = ex.Message;
        }
        // A close of our own (DisposeAsync) is no disconnect to report.
        if (!ReferenceEquals(_socket, socket)) return;
        Disconnected?.Invoke(reason);
    }

    public async ValueTask DisposeAsync()
    {
        var socket = _socket;
        _socket = null;
        var running = _running;
        _running = null;
        _outgoing?.Writer.TryComplete();
        _outgoing = null;
        if (socket is not null) await RelayControlClient.CloseAsync(socket);
        running?.Cancel();
        running?.Dispose();
        socket?.Dispose();
    }
}
