/*
 * Bridges external programs to the radio over serial ports: Start opens each requested port and
 * runs one read loop per port, all tied to a shared lifetime token. Each loop splits incoming
 * bytes into ';'-terminated commands and hands them one at a time to the endpoint, writing back
 * any reply. A once-a-second lease watcher releases the endpoint client of any port that has sent
 * no command within PttLeaseTimeout. StopAsync cancels that token, waits for every loop and closes
 * the ports; the port map is shared by all of these, and StatusChanged fires whenever its contents
 * may have changed.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace FT710Remote.Cat;

/// <summary>
/// Shares the radio's CAT control with other programs through serial (e.g. com0com) ports.
/// </summary>
public sealed class CatSerialShare : IAsyncDisposable
{
    /// <summary>
    /// Passed to the parser, which keeps at most 127 characters before the ';', so a complete
    /// command is at most 128 characters long.
    /// </summary>
    public const int MaxCommandLength = 128;

    private readonly IExternalCatEndpoint _endpoint;
    private CancellationTokenSource? _lifetime;
    private Task? _leaseTask;
    /// <summary>
    /// Keyed case-insensitively, so "com5" and "COM5" name the same open port.
    /// </summary>
    private readonly ConcurrentDictionary<string, PortConnection> _ports = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lifecycleLock = new();

    public CatSerialShare(IExternalCatEndpoint endpoint)
    {
        _endpoint = endpoint;
    }

    /// <summary>
    /// How long a port may stay silent before the lease watcher releases its endpoint client.
    /// </summary>
    public TimeSpan PttLeaseTimeout { get; init; } = TimeSpan.FromMinutes(10);
    /// <summary>Opens a configured port; tests on a pseudo-terminal, which has no DTR or RTS, swap it.</summary>
    internal Action<SerialPort> OpenPort { get; init; } = static serial => serial.Open();
    public int BaudRate { get; init; } = 38400;
    public bool IsRunning => !_ports.IsEmpty;
    public IReadOnlyCollection<string> OpenPorts => _ports.Keys
        .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
    public const int MaxPorts = 6;

    public event Action? StatusChanged;

    /// <summary>
    /// Opens each requested port that is not already open. One bad port (in use, radio port) is
    /// reported back but never prevents the others from coming up.
    /// </summary>
    public IReadOnlyList<(string Port, string Reason)> Start(IEnumerable<string> portNames, ISet<string>? radioPorts = null)
    {
        var failures = new List<(string, string)>();
        lock (_lifecycleLock)
        {
            // Reuses the current lifetime, so ports added by a later Start call are cancelled by
            // the same StopAsync; it is null again only after StopAsync.
            _lifetime ??= new CancellationTokenSource();
            var token = _lifetime.Token;

            // Duplicates are removed after normalization, and only the first MaxPorts of those are
            // tried, so extra names are ignored silently instead of being reported as failures.
            foreach (var port in portNames.Select(ComPortName.Normalize).Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxPorts))
            {
                if (_ports.ContainsKey(port)) continue;

                if (radioPorts is not null && radioPorts.Contains(port))
                {
                    failures.Add((port, "is the radio's own USB port: enter 710 Console's end of a com0com pair instead"));
                    continue;
                }

                // No timeout on reads: a loop waits indefinitely for bytes, and only closing the
                // port ends that wait.
                var serial = new SerialPort(port, BaudRate, Parity.None, 8, StopBits.One)
                {
                    Handshake = Handshake.None,
                    ReadTimeout = -1,
                    WriteTimeout = 1000,
                    DtrEnable = true,
                    RtsEnable = true,
                };
                try
                {
                    OpenPort(serial);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
                {
                    serial.Dispose();
                    // Access denied gets a friendlier reason than the exception text; every other
                    // open failure reports its own message.
                    failures.Add((port, ex is UnauthorizedAccessException ? "in use by another program" : ex.Message));
                    continue;
                }

                var connection = new PortConnection(port, serial);
                // The connection is stored before its loop starts, so the loop's finally always
                // finds the entry it must remove.
                _ports[port] = connection;
                connection.Completion = Task.Run(() => RunPortAsync(connection, token));
            }

            // The lease watcher starts only once at least one port is open, and only once per
            // lifetime.
            if (!_ports.IsEmpty)
                _leaseTask ??= LeaseWatchLoopAsync(token);
        }
        RaiseStatusChanged();
        return failures;
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? lifetime;
        List<PortConnection> ports;
        lock (_lifecycleLock)
        {
            lifetime = _lifetime;
            _lifetime = null;
            _leaseTask = null;
            ports = _ports.Values.ToList();
            _ports.Clear();
        }

        // Cancelling closes each port (see RunPortAsync), which ends a pending read that does not
        // observe the token; every loop is awaited before the ports are released.
        lifetime?.Cancel();
        // Waits for every loop to exit before closing, so no loop still holds a port when it is
        // released.
        await Task.WhenAll(ports.Select(p => p.Completion)).ConfigureAwait(false);
        foreach (var port in ports)
        {
            port.Close();
            lifetime?.Dispose();
        }
        RaiseStatusChanged();
    }

    private async Task RunPortAsync(PortConnection port, CancellationToken token)
    {
        var parser = new CatCommandParser(MaxCommandLength);
        var bytes = new byte[256];
        // A serial read may ignore cancellation (it does on Windows), so StopAsync's cancel closes
        // the port.
        using var closeOnStop = token.Register(port.Close);
        try
        {
            var stream = port.Serial.BaseStream;
            while (!token.IsCancellationRequested)
            {
                // A zero-byte read sends control back to the while condition, where a cancelled
                // token ends the loop.
                var read = await stream.ReadAsync(bytes, token).ConfigureAwait(false);
                if (read == 0) continue;

                // A command split across several reads stays buffered in the parser until its ';'
                // arrives.
                foreach (var command in parser.Feed(bytes.AsSpan(0, read)))
                {
                    // Renews the PTT lease on every complete command, whether or not it succeeds.
                    port.LastActivityUtc = DateTimeOffset.UtcNow;
                    string? response;
                    try
                    {
                        var expectReply = CatCommandClassifier.ExpectsReply(command);
                        response = await Task.Run(
                            () => _endpoint.ExecuteExternalCat(port.Id, command, expectReply, 600, token), token)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or IOException)
                    {
                        // A failed command gets no reply; the loop goes on with the next one.
                        continue;
                    }

                    if (response is not null)
                    {
                        var payload = Encoding.ASCII.GetBytes(response);
                        await stream.WriteAsync(payload, token).ConfigureAwait(false);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException or InvalidOperationException) { }
        finally
        {
            // Removes only this exact connection; after StopAsync has cleared the map the lookup
            // fails, so StopAsync remains the one that closes the port.
            if (_ports.TryGetValue(port.Name, out var current) && ReferenceEquals(current, port))
            {
                _ports.TryRemove(port.Name, out _);
                port.Close();
                RaiseStatusChanged();
            }
            // Fail safe: if this COM port stops talking, its selected rig must not remain keyed.
            _endpoint.ReleaseExternalCatClient(port.Id);
        }
    }

    private async Task LeaseWatchLoopAsync(CancellationToken token)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                // With the default 10 minutes, a port last active at t is released on the first
                // tick after t+10 min, and again on each later tick until it sends a command.
                var cutoff = DateTimeOffset.UtcNow - PttLeaseTimeout;
                foreach (var port in _ports.Values)
                    if (port.LastActivityUtc < cutoff)
                        _endpoint.ReleaseExternalCatClient(port.Id);
            }
        }
        catch (OperationCanceledException) { }
    }

    private void RaiseStatusChanged()
    {
        // Subscriber exceptions are swallowed so a handler cannot break Start, StopAsync or a
        // loop's cleanup.
        try { StatusChanged?.Invoke(); } catch { }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    private sealed class PortConnection
    {
        public PortConnection(string name, SerialPort serial) { Name = name; Serial = serial; }
        public string Name { get; }
        /// <summary>
        /// This id is used for both commands and client releases, so the lease watcher and loop
        /// cleanup release the same client the commands came from.
        /// </summary>
        public string Id => "com-" + Name;
        public SerialPort Serial { get; }
        public DateTimeOffset LastActivityUtc { get; set; } = DateTimeOffset.UtcNow;
        public Task Completion { get; set; } = Task.CompletedTask;
        public void Close() { try { Serial.Close(); } catch { } try { Serial.Dispose(); } catch { } }
    }
}
