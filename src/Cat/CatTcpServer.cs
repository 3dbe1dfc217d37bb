/*
 * Accepts TCP connections on the loopback address and relays semicolon-terminated CAT text
 * commands from each client to an IExternalCatEndpoint, writing any reply back on the same socket.
 * StartAsync opens the listener and starts an accept loop and a once-a-second lease watcher, both
 * driven by one linked cancellation source. StopAsync cancels that source, closes every client and
 * then waits for all tasks. Each accepted client gets a receiver and a processor, joined by a
 * bounded channel. When either of the two ends, both are cancelled, and the client is removed from
 * the table and released from the endpoint.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace FT710Remote.Cat;

public sealed class CatTcpServer : IAsyncDisposable
{
    /// <summary>
    /// Used both as the connected-client cap in AcceptLoopAsync and as the listener backlog passed
    /// to Start.
    /// </summary>
    public const int DefaultMaxClients = 4;
    public const int DefaultMaxCommandLength = 128;
    public const int DefaultQueueDepth = 32;

    private readonly IExternalCatEndpoint _endpoint;
    private readonly object _lifecycleLock = new();
    private readonly ConcurrentDictionary<string, ClientConnection> _clients = new();

    private TcpListener? _listener;
    private CancellationTokenSource? _lifetime;
    private Task? _acceptTask;
    private Task? _leaseTask;
    private long _nextClientId;

    public int MaxClients { get; init; } = DefaultMaxClients;
    /// <summary>
    /// The limit counts the terminating semicolon: with 128, at most 127 characters may come before
    /// ';'.
    /// </summary>
    public int MaxCommandLength { get; init; } = DefaultMaxCommandLength;
    /// <summary>
    /// Number of parsed commands that may wait per client; once the channel is full, the next
    /// command ends that connection.
    /// </summary>
    public int QueueDepth { get; init; } = DefaultQueueDepth;
    /// <summary>
    /// A client whose last command is older than this is released from the endpoint on every lease
    /// tick until it sends again; its socket stays open.
    /// </summary>
    public TimeSpan PttLeaseTimeout { get; init; } = TimeSpan.FromMinutes(2);

    public CatTcpServer(IExternalCatEndpoint endpoint)
    {
        _endpoint = endpoint;
    }

    public bool IsListening => _listener is not null;
    public IPAddress ListenAddress => IPAddress.Loopback;
    public int Port { get; private set; }
    public int ConnectedClients => _clients.Count;
    public event Action? StatusChanged;

    /// <summary>
    /// Accepts ports 1024 to 65535. A call made while already listening returns at once and keeps
    /// the current port. The returned task is always already complete.
    /// </summary>
    public Task StartAsync(int port, CancellationToken cancellationToken = default)
    {
        if (port is < 1024 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(port));

        lock (_lifecycleLock)
        {
            if (_listener is not null)
                return Task.CompletedTask;

            cancellationToken.ThrowIfCancellationRequested();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start(MaxClients);
            _listener = listener;
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Linked to the caller's token, so cancelling that token later also stops both loops.
            _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Neither loop is awaited here; StopAsync collects and awaits them.
            _acceptTask = AcceptLoopAsync(listener, _lifetime.Token);
            _leaseTask = LeaseWatchLoopAsync(_lifetime.Token);
        }

        RaiseStatusChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The fields are swapped to null under the lock, so a concurrent second call returns
    /// immediately and only the first call does the shutdown.
    /// </summary>
    public async Task StopAsync()
    {
        TcpListener listener;
        CancellationTokenSource? lifetime;
        Task? acceptTask;
        Task? leaseTask;

        lock (_lifecycleLock)
        {
            if (_listener is null)
                return;

            listener = _listener;
            lifetime = _lifetime;
            acceptTask = _acceptTask;
            leaseTask = _leaseTask;
            _listener = null;
            _lifetime = null;
            _acceptTask = null;
            _leaseTask = null;
            Port = 0;
        }

        // Cancelling first makes the pending accept throw OperationCanceledException. Stopping the
        // listener ends the accept itself, and closing the clients aborts their socket reads.
        lifetime?.Cancel();
        listener.Stop();
        foreach (var client in _clients.Values)
            client.Close();

        if (acceptTask is not null)
        {
            try { await acceptTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        if (leaseTask is not null)
        {
            try { await leaseTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        // Every Completion here is final because the accept loop has already been awaited. Each
        // client task removes its own entry, and Clear drops anything left.
        var clientTasks = _clients.Values.Select(static client => client.Completion).ToArray();
        await Task.WhenAll(clientTasks).ConfigureAwait(false);
        _clients.Clear();
        lifetime?.Dispose();
        RaiseStatusChanged();
    }

    /// <summary>
    /// Exits on cancellation or on a SocketException, such as the one raised when StopAsync stops
    /// the listener.
    /// </summary>
    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient socket;
            try
            {
                socket = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (SocketException)
            {
                return;
            }

            // A connection over the limit is accepted and closed at once rather than left waiting
            // in the backlog.
            if (_clients.Count >= MaxClients)
            {
                socket.Dispose();
                continue;
            }

            // Ids are decimal strings from a counter that starts at "1" and keeps rising across
            // restarts of the same server.
            var id = Interlocked.Increment(ref _nextClientId).ToString();
            var client = new ClientConnection(id, socket, QueueDepth);
            // The client is published before its task starts, so a client that ends at once still
            // finds its own entry to remove. StopAsync awaits this loop before it reads Completion.
            _clients[id] = client;
            client.Completion = RunClientAsync(client, token);
            RaiseStatusChanged();
        }
    }

    private async Task RunClientAsync(ClientConnection client, CancellationToken serverToken)
    {
        // Cancelled either by server shutdown or by client.Close.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(serverToken, client.Token);
        var receive = ReceiveCommandsAsync(client, linked.Token);
        var process = ProcessCommandsAsync(client, linked.Token);

        try
        {
            // The receiver ends when the peer closes or when it meets invalid data; either way the
            // other task is cancelled next.
            await Task.WhenAny(receive, process).ConfigureAwait(false);
            linked.Cancel();
            try { await Task.WhenAll(receive, process).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        catch (Exception ex) when (ex is IOException or SocketException or InvalidDataException or InvalidOperationException or OperationCanceledException)
        {
        }
        finally
        {
            // Runs for every client however it ended, so the endpoint is always told to release
            // that client id.
            client.Close();
            _clients.TryRemove(client.Id, out _);
            _endpoint.ReleaseExternalCatClient(client.Id);
            RaiseStatusChanged();
        }
    }

    /// <summary>
    /// Bytes are read as ASCII, and a command may span several reads through pending. For example,
    /// reads "AB" and "C;DE;" queue "ABC;" and then "DE;".
    /// </summary>
    private async Task ReceiveCommandsAsync(ClientConnection client, CancellationToken token)
    {
        var stream = client.Socket.GetStream();
        var buffer = new byte[1024];
        var pending = new StringBuilder();

        while (!token.IsCancellationRequested)
        {
            var count = await stream.ReadAsync(buffer, token).ConfigureAwait(false);
            if (count == 0)
                return;

            for (var i = 0; i < count; i++)
            {
                var value = buffer[i];
                if (value == (byte)';')
                {
                    // A leading ";" or a ";;" throws and drops the connection.
                    if (pending.Length == 0)
                        throw new InvalidDataException("Empty CAT command.");
                    var command = pending.Append(';').ToString();
                    pending.Clear();
                    // Activity is stamped when a command is received, not when it is executed.
                    client.LastActivityUtc = DateTimeOffset.UtcNow;

                    // TryWrite makes a full queue end the connection instead of pausing reads. It
                    // also fails once Close has completed the channel.
                    if (!client.Commands.Writer.TryWrite(command))
                        throw new InvalidDataException("CAT client queue limit exceeded.");
                    continue;
                }

                // Any byte outside printable ASCII (32–126), including CR and LF, ends the
                // connection.
                if (value is < 32 or > 126)
                    throw new InvalidDataException("CAT command contains non-printable data.");
                // With the limit at 128, pending may reach 127 characters. The 128th character
                // throws, while a ';' at that point still completes the command.
                if (pending.Length >= MaxCommandLength - 1)
                    throw new InvalidDataException("CAT command length limit exceeded.");
                pending.Append((char)value);
            }
        }
    }

    /// <summary>
    /// Commands are handled strictly in arrival order: the next one is read only after the previous
    /// reply has been written.
    /// </summary>
    private async Task ProcessCommandsAsync(ClientConnection client, CancellationToken token)
    {
        var stream = client.Socket.GetStream();
        await foreach (var command in client.Commands.Reader.ReadAllAsync(token).ConfigureAwait(false))
        {
            var expectReply = CatCommandClassifier.ExpectsReply(command);
            // ExecuteExternalCat is synchronous, so it runs on the thread pool to keep this loop's
            // thread free.
            string? response = await Task.Run(
                () => _endpoint.ExecuteExternalCat(client.Id, command, expectReply, 600, token),
                token).ConfigureAwait(false);
            // A null response means nothing is written back to the client.
            if (response is not null)
            {
                // Encoding.ASCII turns any non-ASCII character in the response into '?'.
                var bytes = Encoding.ASCII.GetBytes(response);
                await stream.WriteAsync(bytes, token).ConfigureAwait(false);
            }
            await Task.Yield();
        }
    }

    /// <summary>
    /// WaitForNextTickAsync throws OperationCanceledException on shutdown, and StopAsync catches
    /// it.
    /// </summary>
    private async Task LeaseWatchLoopAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
        {
            // With the two-minute default, a client whose last command arrived 121 seconds ago
            // falls before the cutoff.
            var cutoff = DateTimeOffset.UtcNow - PttLeaseTimeout;
            foreach (var client in _clients.Values)
            {
                if (client.LastActivityUtc < cutoff)
                    _endpoint.ReleaseExternalCatClient(client.Id);
            }
        }
    }

    /// <summary>
    /// Handler exceptions are swallowed, so a faulty subscriber cannot break the loops or shutdown.
    /// </summary>
    private void RaiseStatusChanged()
    {
        try { StatusChanged?.Invoke(); }
        catch { }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// One per socket. Close may be called by both StopAsync and RunClientAsync, so each of its
    /// steps tolerates repetition.
    /// </summary>
    private sealed class ClientConnection
    {
        private readonly CancellationTokenSource _lifetime = new();

        public ClientConnection(string id, TcpClient socket, int queueDepth)
        {
            Id = id;
            Socket = socket;
            // FullMode is Wait, but the receiver only uses TryWrite, so a full channel returns
            // false instead of blocking.
            Commands = Channel.CreateBounded<string>(new BoundedChannelOptions(queueDepth)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = true
            });
        }

        public string Id { get; }
        public TcpClient Socket { get; }
        public Channel<string> Commands { get; }
        public CancellationToken Token => _lifetime.Token;
        /// <summary>
        /// Starts at creation time, so a new client is not stale before its first command.
        /// </summary>
        public DateTimeOffset LastActivityUtc { get; set; } = DateTimeOffset.UtcNow;
        public Task Completion { get; set; } = Task.CompletedTask;

        public void Close()
        {
            // The order matters: cancelling stops both tasks, completing the channel ends
            // ReadAllAsync, and disposing the socket aborts pending I/O.
            try { _lifetime.Cancel(); } catch { }
            Commands.Writer.TryComplete();
            try { Socket.Dispose(); } catch { }
        }
    }
}
