/*
 * Accepts rigctl text commands over loopback TCP and answers each one, either from the endpoint's
 * short-lived cache or by sending a CAT string through the endpoint and translating the reply.
 * Every accepted connection gets a Client with a bounded channel. A receive task splits incoming
 * bytes into newline-terminated commands and queues them, while a process task handles them one at
 * a time and writes each reply on the same stream, so replies leave in request order. StartAsync
 * starts the accept loop and a once-a-second lease loop; StopAsync cancels the shared lifetime
 * token, closes every client and waits for all loops. Each step is reported through the Trace
 * event, tagged with one of the stage strings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace FT710Remote.Cat;

/// <summary>
/// Native Hamlib NET rigctl TCP server. It preserves a per-connection TCP
/// stream, then dispatches commands individually to the external CAT endpoint.
/// Normal reads go through the endpoint's one-second cache. Clients that stay
/// silent longer than the configured lease timeout have their lease released.
/// </summary>
public sealed class RigctlTcpServer : IAsyncDisposable
{
    /// <summary>
    /// Stage labels carried in every RigctlTrace. Trace subscribers match on this exact text, so
    /// editing a string changes what they receive.
    /// </summary>
    public const string ListenerBindStage = "rigctl listener bind/start";
    public const string ListenerReadyStage = "rigctl listener ready";
    public const string ListenerStoppedStage = "rigctl listener stopped";
    public const string ClientConnectedStage = "TCP client connected";
    public const string ClientDisconnectedStage = "TCP client disconnected";
    public const string ClientRejectedStage = "TCP client rejected";
    public const string FirstCommandStage = "first command from client";
    public const string ReceivedStage = "command received from Hamlib client";
    public const string QueuedStage = "Hamlib command queued";
    public const string ParsedStage = "Hamlib command parsed";
    public const string EndpointDispatchStage = "rigctl dispatch to CAT endpoint";
    public const string CommandRejectedStage = "Hamlib command rejected";
    public const string ExceptionStage = "CAT Share exception";
    public const string ResponseReturnedStage = "result returned to Hamlib client";
    public const string RawRequestStage = "raw rigctl request received";
    public const string TcpReceiveStage = "TCP receive activity";
    public const string RawResponseStage = "raw rigctl response returned";

    /// <summary>Maximum concurrent Hamlib clients; further connections are rejected.</summary>
    public int MaxClients { get; init; } = 4;
    /// <summary>Per-client command queue depth. Back-pressure happens at the socket.</summary>
    public int QueueDepth { get; init; } = 32;
    /// <summary>
    /// Longest accepted line, counted in characters after a trailing CR is trimmed. A longer line
    /// throws InvalidDataException in ReceiveAsync, which ends that client's connection.
    /// </summary>
    public int MaxCommandLength { get; init; } = 1024;
    /// <summary>Clients silent for this long have their external CAT lease released.</summary>
    public TimeSpan PttLeaseTimeout { get; init; } = TimeSpan.FromMinutes(2);
    /// <summary>Static capability snapshot returned for dump_state.</summary>
    private const string DumpState = "1\n2\n1\n30000 3000000000 0xffffffffffffffff -1 -1 0x3 0xffffffff\n0 0 0 0 0 0 0\n30000 3000000000 0xffffffffffffffff 5 100000 0x3 0xffffffff\n0 0 0 0 0 0 0\n0 0\n0 0\n0\n0\n0\n0\n0 0 0 0 0 0 0\n0 0 0 0 0 0 0\n0\n0\n0\n0\n0\n0\nptt_type=1\ndone\n";

    /// <summary>
    /// Maximum age of cached frequency, mode and PTT values that will be used instead of a real CAT
    /// query. It is shared by the get_freq, get_mode, get_ptt and get_vfo_info paths.
    /// </summary>
    private static readonly TimeSpan FrequencyCacheMaxAge = TimeSpan.FromSeconds(1);

    private readonly IExternalCatEndpoint _endpoint;
    /// <summary>
    /// Live clients keyed by their hex id. The accept loop adds entries and RunClientAsync removes
    /// them in its finally block.
    /// </summary>
    private readonly ConcurrentDictionary<string, Client> _clients = new();
    /// <summary>
    /// Serialises StartAsync and StopAsync over the listener, lifetime and task fields.
    /// </summary>
    private readonly object _gate = new();

    private TcpListener? _listener;
    private CancellationTokenSource? _lifetime;
    private Task? _acceptTask;
    private Task? _leaseTask;
    /// <summary>
    /// Both counters are bumped with Interlocked. Client ids come from _nextId, and each received
    /// line takes a server-wide id from _nextCommandId that is shared across all clients.
    /// </summary>
    private long _nextId;
    private long _nextCommandId;

    public RigctlTcpServer(IExternalCatEndpoint endpoint) => _endpoint = endpoint;
    public bool IsListening => _listener != null;
    public int Port { get; private set; }
    public int ConnectedClients => _clients.Count;
    public event Action? StatusChanged;
    public event Action<RigctlTrace>? Trace;

    /// <summary>
    /// Binds to loopback only, with a listen backlog equal to MaxClients, and returns a completed
    /// task while the loops run in the background. The lifetime token is linked to the caller's
    /// token, so cancelling that token also stops the accept and lease loops.
    /// </summary>
    public Task StartAsync(int port, CancellationToken cancellationToken = default)
    {
        if (port is < 1024 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        PublishLifecycle("rigctl-server", ListenerBindStage, $"127.0.0.1:{port}");
        lock (_gate)
        {
            // A second call while already listening returns without rebinding, but only after the
            // bind stage has already been published.
            if (_listener != null) return Task.CompletedTask;
            var l = new TcpListener(IPAddress.Loopback, port);
            try { l.Start(MaxClients); }
            catch (Exception ex) { PublishLifecycle("rigctl-server", ExceptionStage, $"listener start failed: {ex.GetType().Name}: {ex.Message}"); throw; }
            _listener = l;
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Both tasks are started and stored inside the lock, so StopAsync always finds both
            // fields set together.
            _acceptTask = AcceptLoopAsync(l, _lifetime.Token);
            _leaseTask = LeaseLoopAsync(_lifetime.Token);
        }
        PublishLifecycle("rigctl-server", ListenerReadyStage, $"127.0.0.1:{Port}; backlog {MaxClients}");
        Changed();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Takes the fields out under the lock and does all waiting outside it. The order is: cancel
    /// the lifetime, stop the listener, close every client, then await the client loops, the accept
    /// loop and the lease loop. Only OperationCanceledException is swallowed here.
    /// </summary>
    public async Task StopAsync()
    {
        Task? accept; Task? lease; TcpListener? l;
        lock (_gate) { l = _listener; _listener = null; accept = _acceptTask; lease = _leaseTask; _acceptTask = _leaseTask = null; try { _lifetime?.Cancel(); } catch { } }
        l?.Stop();
        foreach (var c in _clients.Values) c.Close();
        try { await Task.WhenAll(_clients.Values.Select(c => c.Completion)).ConfigureAwait(false); } catch (OperationCanceledException) { }
        try { if (accept != null) await accept.ConfigureAwait(false); } catch (OperationCanceledException) { }
        try { if (lease != null) await lease.ConfigureAwait(false); } catch (OperationCanceledException) { }
        // Drops any entry that an accept racing with shutdown may have added after the clients
        // were closed.
        _clients.Clear();
        PublishLifecycle("rigctl-server", ListenerStoppedStage, "listener closed and lifecycle reset");
        Changed();
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient socket;
            try { socket = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            // The limit counts registered clients. A connection over the limit is disposed at
            // once, without any reply to the client.
            if (_clients.Count >= MaxClients)
            {
                try { socket.Dispose(); } catch { }
                PublishLifecycle("tcp", ClientRejectedStage, $"connection limit {MaxClients} reached");
                continue;
            }
            // Formats the counter as eight hex digits, so the fifth connection gets the id
            // "00000005".
            var id = Interlocked.Increment(ref _nextId).ToString("X8");
            var client = new Client(id, socket, QueueDepth);
            // The client loop starts before the client is registered. If its socket closes
            // immediately, the finally block can run TryRemove before the next line adds the
            // entry.
            client.Completion = RunClientAsync(client, token);
            _clients[id] = client;
            // A client whose loop already closed it may have run its cleanup before being added.
            if (client.Token.IsCancellationRequested) _clients.TryRemove(id, out _);
            PublishLifecycle(id, ClientConnectedStage, "accepted on 127.0.0.1; awaiting commands");
            Changed();
        }
    }

    /// <summary>
    /// Runs receive and process concurrently under a token linked to both the server lifetime and
    /// the client's own token. When either task ends (end of stream, a quit command or an error),
    /// the other is cancelled. Every exit path goes through the finally block, which closes the
    /// socket, unregisters the client and releases the endpoint lease held under its id.
    /// </summary>
    private async Task RunClientAsync(Client client, CancellationToken serverToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(serverToken, client.Token);
        try
        {
            var receive = ReceiveAsync(client, linked.Token);
            var process = ProcessAsync(client, linked.Token);
            await Task.WhenAny(receive, process).ConfigureAwait(false);
            // Cancelling the linked token wakes the task that is still blocked on a socket read or
            // a channel read.
            linked.Cancel();
            try { await Task.WhenAll(receive, process).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        catch (Exception ex) when (ex is IOException or SocketException or InvalidDataException or InvalidOperationException or OperationCanceledException)
        { PublishLifecycle(client.Id, ExceptionStage, $"client loop: {ex.GetType().Name}: {ex.Message}"); }
        finally
        {
            client.Close();
            _clients.TryRemove(client.Id, out _);
            _endpoint.ReleaseExternalCatClient(client.Id);
            Changed();
            PublishLifecycle(client.Id, ClientDisconnectedStage, "connection closed; external CAT lease released");
        }
    }

    /// <summary>
    /// Decodes each chunk as ASCII and holds partial lines in pending until a newline arrives. For
    /// example, the chunk "f\nF 1420" queues "f" and leaves "F 1420" waiting for the next chunk.
    /// Every line cut from the same chunk shares that chunk's receive stamp.
    /// </summary>
    private async Task ReceiveAsync(Client client, CancellationToken token)
    {
        var stream = client.Socket.GetStream();
        var buffer = new byte[1024];
        var pending = new StringBuilder();
        while (!token.IsCancellationRequested)
        {
            var count = await stream.ReadAsync(buffer.AsMemory(), token).ConfigureAwait(false);
            if (count == 0) return;  // normal close
            var receivedStamp = CatTimingStamp.Capture();
            // Updated on every read, even one that only carries part of a line. LeaseLoopAsync
            // compares this value against its cutoff.
            client.LastActivityUtc = receivedStamp.Utc;
            PublishLifecycle(client.Id, TcpReceiveStage, $"received {count} byte(s)", receivedStamp);
            pending.Append(Encoding.ASCII.GetString(buffer, 0, count));
            while (pending.ToString().IndexOf('\n') is var i and >= 0)
            {
                var line = pending.ToString(0, i).TrimEnd('\r');
                pending.Remove(0, i + 1);
                // The length check runs only once a newline is found; bytes before that newline
                // keep accumulating in pending.
                if (line.Length > MaxCommandLength) throw new InvalidDataException("rigctl command is too long.");
                var request = new RigctlCommand(Interlocked.Increment(ref _nextCommandId), line.Trim(), receivedStamp);
                PublishTrace(client.Id, request, RawRequestStage, line, stamp: receivedStamp);
                PublishTrace(client.Id, request, ReceivedStage, waitingCommandCount: client.Commands.Reader.Count, stamp: request.ReceivedStamp);
                // The exchange flips 0 to 1 once, so the first-command trace fires once per
                // connection.
                if (Interlocked.Exchange(ref client.FirstCommandSeen, 1) == 0)
                    PublishTrace(client.Id, request, FirstCommandStage, "first command on this TCP connection", client.Commands.Reader.Count);
                // Waits when QueueDepth commands are already queued. That stops socket reads, so
                // TCP flow control pushes back on the client.
                await client.Commands.Writer.WriteAsync(request, token).ConfigureAwait(false);
                PublishTrace(client.Id, request, QueuedStage, waitingCommandCount: client.Commands.Reader.Count);
            }
        }
    }

    /// <summary>
    /// Sole reader of the channel, so commands are handled strictly one after another. A quit
    /// command returns, and that ends the whole client loop through WhenAny in RunClientAsync. A
    /// blank line trims to "" and is rejected by Execute with RPRT -1.
    /// </summary>
    private async Task ProcessAsync(Client client, CancellationToken token)
    {
        var stream = client.Socket.GetStream();
        await foreach (var request in client.Commands.Reader.ReadAllAsync(token).ConfigureAwait(false))
        {
            var line = request.Line;
            if (line is "q" or @"\quit") { PublishTrace(client.Id, request, ParsedStage, "client requested disconnect", client.Commands.Reader.Count); return; }
            PublishTrace(client.Id, request, ParsedStage, waitingCommandCount: client.Commands.Reader.Count);
            // Execute runs on the thread pool because the endpoint calls are synchronous and block
            // until the radio answers or the call times out.
            line = await Task.Run(() => Execute(client.Id, request, token), token).ConfigureAwait(false);
                var reply = line;
                var replyBytes = Encoding.ASCII.GetBytes(reply);
            PublishTrace(client.Id, request, RawResponseStage, reply.TrimEnd(), waitingCommandCount: client.Commands.Reader.Count);
            await stream.WriteAsync(replyBytes, token).ConfigureAwait(false);
            PublishTrace(client.Id, request, ResponseReturnedStage, reply.TrimEnd(), waitingCommandCount: client.Commands.Reader.Count);
        }
    }

    /// <summary>
    /// Returns the exact text to write back, with errors given as "RPRT n\n". A leading '+', ';',
    /// '|' or ',' selects an extended response format; it is stored in ext and stripped before
    /// matching. Cancellation is rethrown so the loop ends, while any other exception is turned
    /// into RPRT -5.
    /// </summary>
    private string Execute(string id, RigctlCommand request, CancellationToken token)
    {
        try
        {
            var parts = request.Line.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return Reject(id, request, -1, "empty command");
            var raw = parts[0]; char? ext = null;
            if (raw.StartsWith('+') || raw.StartsWith(';') || raw.StartsWith('|') || raw.StartsWith(',')) { ext = raw[0]; raw = raw[1..]; }
            // Drops a VFO argument that names the current VFO, so "F VFOA 14074000" is handled as
            // "F 14074000".
            if ((raw is "F" or @"\set_freq" or "M" or @"\set_mode") && parts.Length >= 3 && IsCurrentVfoToken(parts[1]))
                parts = [parts[0], .. parts[2..]];
            switch (raw)
            {
                case "\\get_freq" or "f":
                    // Uses the cache if it is fresh enough; otherwise queries FA. An unparsable or
                    // empty reply yields RPRT -5.
                    return _endpoint.TryGetCachedVfoA(FrequencyCacheMaxAge, out var cachedFrequency)
                        ? $"{cachedFrequency}\n" : ParseFrequency(Query(id, request, "FA;", token)) is { } f ? $"{f}\n" : "RPRT -5\n";
                case "\\set_freq" or "F":
                    // NumberStyles.Float also lets whole values written with a decimal point or an
                    // exponent through, so "14074000.0" parses to 14074000. Zero and negative
                    // values are rejected.
                    if (parts.Length < 2 || !long.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var hz) || hz <= 0) return Reject(id, request, -1, "invalid frequency");
                    // The endpoint's result is ignored, so success is reported unless the call
                    // throws.
                    Set(id, request, "FA" + CatCommands.EncodeFreq(hz) + ";", token); return "RPRT 0\n";
                case "\\get_mode" or "m":
                    if (_endpoint.TryGetCachedMode(FrequencyCacheMaxAge, out var cachedMode))
                        return ToHamlibMode(cachedMode) + "\n0\n";
                    return ParseMode(Query(id, request, "MD0;", token)) is { } mode ? ToHamlibMode(mode) + "\n0\n" : "RPRT -5\n";
                case "\\set_mode" or "M":
                    // TryMode maps Hamlib names to internal ones; the result must then have a CAT
                    // code in ModeToCode.
                    if (parts.Length < 2 || !TryMode(parts[1], out var normalized) || !CatCommands.ModeToCode.TryGetValue(normalized, out var code)) return Reject(id, request, -1, "invalid mode");
                    Set(id, request, "MD0" + code + ";", token); return "RPRT 0\n";
                case "\\get_ptt" or "t":
                    if (_endpoint.TryGetCachedPtt(FrequencyCacheMaxAge, out var cachedPtt))
                        return $"{cachedPtt}\n";
                    return ParsePtt(Query(id, request, "TX;", token)) is { } ptt ? $"{ptt}\n" : "RPRT -5\n";
                case "\\set_ptt" or "T":
                    // Accepts either "T 1" or "T VFOA 1".
                    if (!TryParseSetPtt(parts, out var keyed)) return Reject(id, request, -1, "invalid PTT value");
                    Set(id, request, keyed ? "TX1;" : "TX0;", token);
                    return "RPRT 0\n";
                // Always reports VFOA, whatever the radio's state.
                case "\\get_vfo" or "v": return "VFOA\n";
                case "V" or @"\set_vfo":
                    // Answers "V ?" with the list of VFOs, framed by the extended prefix. For
                    // example, ";V ?" returns "set_vfo: currVFO:?;VFOA VFOB \nRPRT 0\n".
                    if (parts.Length == 2 && parts[1] == "?")
                        return ext switch { null => "VFOA VFOB \nRPRT 0\n", '+' => "set_vfo: currVFO:?\nVFOA VFOB \nRPRT 0\n", var sep => $"set_vfo: currVFO:?{sep}VFOA VFOB \nRPRT 0\n" };
                    // Only VFOA is accepted, compared case-insensitively; any other value is
                    // rejected with -11.
                    return parts.Length >= 2 && parts[1].Equals("VFOA", StringComparison.OrdinalIgnoreCase) ? "RPRT 0\n" : Reject(id, request, -11, "only VFOA is supported");
                case @"\get_vfo_info": return GetVfoInfo(id, request, parts.Length >= 2 ? parts[1] : "currVFO", ext, token);
                case @"\chk_vfo": return "CHKVFO 0\n";
                // Reports 0 only when RadioPowered equals false; every other value reports 1.
                case @"\get_powerstat": return _endpoint.RadioPowered == false ? "0\n" : "1\n";
                case @"\get_lock_mode": return "0\nRPRT 0\n";
                case @"\set_lock_mode": return "RPRT 0\n";
                case @"\dump_state": return DumpState;
                default: return Reject(id, request, -11, "unsupported command");
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { PublishTrace(id, request, ExceptionStage, $"{ex.GetType().Name}: {ex.Message}"); return "RPRT -5\n"; }
    }

    /// <summary>
    /// VFOB or Sub queries FB directly; any other name uses the cached VFO A value or FA. Mode
    /// always comes from the cache or MD0, even for VFOB, and width, split and satellite mode are
    /// fixed at 0. With the '+' prefix and VFOA the reply is "get_vfo_info: currVFO VFOA\nFreq:
    /// 14074000\nMode: USB\nWidth: 0\nSplit: 0\nSatMode: 0\nRPRT 0\n".
    /// </summary>
    private string GetVfoInfo(string id, RigctlCommand request, string vfo, char? extended, CancellationToken token)
    {
        var freq = vfo.Equals("VFOB", StringComparison.OrdinalIgnoreCase) || vfo.Equals("Sub", StringComparison.OrdinalIgnoreCase)
            ? ParseFrequency(Query(id, request, "FB;", token), "FB")
            : _endpoint.TryGetCachedVfoA(FrequencyCacheMaxAge, out var cachedFrequency)
                ? cachedFrequency
                : ParseFrequency(Query(id, request, "FA;", token));
        var mode = _endpoint.TryGetCachedMode(FrequencyCacheMaxAge, out var cachedMode)
            ? cachedMode
            : ParseMode(Query(id, request, "MD0;", token));
        // One failed query fails the whole command, so no partial values are returned.
        if (freq is null || mode is null) return "RPRT -5\n";
        var values = new[] { freq.ToString()!, ToHamlibMode(mode), "0", "0", "0" };
        if (extended is null) return string.Join('\n', values) + "\n";
        var labels = new[] { "Freq", "Mode", "Width", "Split", "SatMode" };
        // '+' puts each field on its own line; any other prefix character is used as the separator
        // itself.
        var sep = extended == '+' ? "\n" : extended.ToString();
        return $"get_vfo_info: currVFO {vfo}{sep}{string.Join(sep, labels.Zip(values).Select(x => x.First + ": " + x.Second))}{sep}RPRT 0\n";
    }

    private string Reject(string id, RigctlCommand request, int code, string reason)
    { PublishTrace(id, request, CommandRejectedStage, $"RPRT {code}: {reason}"); return $"RPRT {code}\n"; }
    /// <summary>
    /// Asks the endpoint for a reply, inside a CatTimingContext keyed by the command id. A null
    /// reply becomes "", which every parser turns into null, giving RPRT -5.
    /// </summary>
    private string Query(string id, RigctlCommand request, string cat, CancellationToken token)
    {
        PublishTrace(id, request, EndpointDispatchStage, cat);
        using var context = CatTimingContext.Begin(request.Id);
        return _endpoint.ExecuteExternalCat(id, cat, true, 600, token) ?? "";
    }
    /// <summary>
    /// Same dispatch as Query but with no reply expected, and any result is discarded.
    /// </summary>
    private void Set(string id, RigctlCommand request, string cat, CancellationToken token)
    {
        PublishTrace(id, request, EndpointDispatchStage, cat);
        using var context = CatTimingContext.Begin(request.Id);
        _endpoint.ExecuteExternalCat(id, cat, false, 600, token);
    }

    /// <summary>
    /// Slices from index 2, so the prefix must be two characters long. For example, "FA014074000;"
    /// gives 14074000.
    /// </summary>
    private static long? ParseFrequency(string value, string prefix = "FA") =>
        value.StartsWith(prefix) && value.EndsWith(';') && long.TryParse(value[2..^1], out var hz) ? hz : null;
    /// <summary>
    /// Reads the code between "MD0" and ';'. A code missing from CodeToMode gives null.
    /// </summary>
    private static string? ParseMode(string value) => value.StartsWith("MD0") && value.EndsWith(';') ? CatCommands.CodeToMode.GetValueOrDefault(value[3..^1]) : null;
    /// <summary>
    /// Accepts one value, or a VFO token followed by a value. A value of 0 releases PTT; 1, 2 and 3
    /// all key it.
    /// </summary>
    private static bool TryParseSetPtt(string[] parts, out bool keyed)
    {
        keyed = false;
        var value = parts.Length switch { 2 => parts[1], 3 when IsVfoToken(parts[1]) => parts[2], _ => null };
        switch (value)
        {
            case "0": keyed = false; return true;
            case "1" or "2" or "3": keyed = true; return true;
            default: return false;
        }
    }
    private static bool IsVfoToken(string token) =>
        token.Equals("VFOA", StringComparison.OrdinalIgnoreCase) ||
        token.Equals("VFOB", StringComparison.OrdinalIgnoreCase) ||
        token.Equals("currVFO", StringComparison.OrdinalIgnoreCase) ||
        token.Equals("Main", StringComparison.OrdinalIgnoreCase) ||
        token.Equals("Sub", StringComparison.OrdinalIgnoreCase) ||
        token.Equals("TX", StringComparison.OrdinalIgnoreCase) ||
        token.Equals("RX", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A narrower set than IsVfoToken; it is used only to strip the VFO argument from set_freq and
    /// set_mode.
    /// </summary>
    private static bool IsCurrentVfoToken(string token) =>
        token.Equals("VFOA", StringComparison.OrdinalIgnoreCase) ||
        token.Equals("currVFO", StringComparison.OrdinalIgnoreCase) ||
        token.Equals("Main", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Passes the digit 0 to 3 through unchanged, so "TX2;" reports 2.
    /// </summary>
    private static int? ParsePtt(string value) => value.StartsWith("TX") && value.EndsWith(';') && value.Length >= 4 && value[2] is >= '0' and <= '3' ? value[2] - '0' : null;
    private static string ToHamlibMode(string mode) => mode switch { "DATA" => "PKTUSB", "DATA-L" => "PKTLSB", "DATA-FM" => "PKTFM", "RTTY-L" => "RTTYR", "CW-L" => "CWR", _ => mode };
    private static bool TryMode(string value, out string mode)
    {
        // Case-insensitive: "pktusb", "DATA-U" and "DIG" all become DATA. Names that are not
        // mapped are upper-cased and kept, and must then exist in ModeToCode.
        mode = value.ToUpperInvariant() switch { "PKTUSB" or "DATA-U" or "DIG" => "DATA", "PKTLSB" => "DATA-L", "PKTFM" => "DATA-FM", "RTTYR" => "RTTY-L", "CWR" => "CW-L", var x => x };
        return CatCommands.ModeToCode.ContainsKey(mode);
    }

    /// <summary>Releases the external CAT lease of clients that have been silent
    /// longer than <see cref="PttLeaseTimeout"/>.</summary>
    private async Task LeaseLoopAsync(CancellationToken token)
    {
        // Ticks once a second, so a release lands within about a second of the timeout. A client
        // that stays silent is released again on every tick.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
        {
            var cutoff = DateTimeOffset.UtcNow - PttLeaseTimeout;
            foreach (var c in _clients.Values) if (c.LastActivityUtc < cutoff) _endpoint.ReleaseExternalCatClient(c.Id);
        }
    }
    /// <summary>
    /// Swallows subscriber exceptions so that a failing handler cannot break accept, start, stop or
    /// cleanup.
    /// </summary>
    private void Changed() { try { StatusChanged?.Invoke(); } catch { } }
    private void PublishTrace(string clientId, RigctlCommand command, string stage, string? detail = null, int waitingCommandCount = 0, CatTimingStamp? stamp = null)
    {
        // Takes the caller's stamp when one is given, so lines cut from one chunk keep their
        // receive time.
        var timing = stamp ?? CatTimingStamp.Capture();
        try { Trace?.Invoke(new RigctlTrace(timing.Utc, timing.MonotonicTicks, timing.Sequence, clientId, command.Id, stage, command.Line, detail, waitingCommandCount)); }
        catch { }
    }
    /// <summary>
    /// Lifecycle traces carry command id 0 and an empty line.
    /// </summary>
    private void PublishLifecycle(string clientId, string stage, string detail, CatTimingStamp? stamp = null)
    {
        var timing = stamp ?? CatTimingStamp.Capture();
        try { Trace?.Invoke(new RigctlTrace(timing.Utc, timing.MonotonicTicks, timing.Sequence, clientId, 0, stage, "", detail)); }
        catch { }
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    private sealed record RigctlCommand(long Id, string Line, CatTimingStamp ReceivedStamp);

    /// <summary>
    /// Close cancels the client token and completes the channel writer, so ProcessAsync ends once
    /// the queue is drained. It then disposes the socket, and every step tolerates repeated calls.
    /// </summary>
    private sealed class Client
    {
        /// <summary>
        /// Kept as an int field so that Interlocked.Exchange can operate on it.
        /// </summary>
        public int FirstCommandSeen;
        /// <summary>
        /// SingleReader and SingleWriter match the one receive task and the one process task per
        /// connection.
        /// </summary>
        public Client(string id, TcpClient socket, int depth)
        { Id = id; Socket = socket; Commands = Channel.CreateBounded<RigctlCommand>(new BoundedChannelOptions(depth)
        { FullMode = BoundedChannelFullMode.Wait, SingleReader = true, SingleWriter = true }); }
        public string Id { get; }
        public TcpClient Socket { get; }
        public Channel<RigctlCommand> Commands { get; }
        /// <summary>
        /// Set at construction, so a client that never sends anything still reaches the lease
        /// timeout.
        /// </summary>
        public DateTimeOffset LastActivityUtc { get; set; } = DateTimeOffset.UtcNow;
        public Task Completion { get; set; } = Task.CompletedTask;
        private readonly CancellationTokenSource _lifetime = new();
        public CancellationToken Token => _lifetime.Token;
        public void Close() { try { _lifetime.Cancel(); } catch { } Commands.Writer.TryComplete(); try { Socket.Dispose(); } catch { } }
    }
}
