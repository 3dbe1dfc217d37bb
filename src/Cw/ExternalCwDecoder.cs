/*
 * Runs an external decoder program as a child process, streaming audio samples to its standard
 * input and collecting decoded text from JSON lines on its standard output. Process turns each
 * sample span into a length-prefixed block on a blocking queue, which a writer thread drains into
 * the child's stdin, while a reader thread parses stdout into text, ready or error state. A new
 * sample rate or an exited child restarts everything through Start, which calls Stop first. A
 * shared counter, raised on enqueue and lowered after each write, caps the backlog. Callers poll
 * TakeText, Status and IsReady.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace FT710Remote.Cw;

public sealed class ExternalCwDecoder : IDisposable
{
    /// <summary>
    /// Backlog cap in seconds of audio; at 8000 Hz the cap is 240000 samples.
    /// </summary>
    private const int MaxQueuedSeconds = 30;
    private readonly ExternalCwDecoderConfig _config;
    private readonly ConcurrentQueue<string> _output = new();
    private BlockingCollection<byte[]>? _blocks;
    private Process? _process;
    private Thread? _writer, _reader;
    private int _rate;
    /// <summary>
    /// Samples queued but not yet written; the caller adds and the writer thread subtracts, both
    /// through Interlocked.
    /// </summary>
    private long _queuedSamples;
    private volatile bool _ready;
    private volatile string _status = "STARTING";
    private DateTime _started;

    public ExternalCwDecoder(ExternalCwDecoderConfig config) { _config = config; }
    public string Name => _config.Name;
    public bool IsReady => _ready;
    public string Status => _status;

    public double CpuShare
    {
        get
        {
            try
            {
                var process = _process;
                if (process == null || process.HasExited) return 0;
                var elapsed = (DateTime.UtcNow - _started).TotalSeconds;
                // Processor time divided by wall time since start, so 0.5 means half of one core
                // over the child's lifetime.
                return elapsed <= 0 ? 0 : process.TotalProcessorTime.TotalSeconds / elapsed;
            }
            catch (Exception) { return 0; }
        }
    }

    public void Process(ReadOnlySpan<float> samples, int rate)
    {
        if (samples.Length == 0 || rate <= 0) return;
        // The first call always starts the child, because _rate begins at 0 and the rate check has
        // already rejected rates of 0 or below.
        if (rate != _rate || _process == null || _process.HasExited) Start(rate);
        // Over the cap the block is dropped rather than queued.
        if (Interlocked.Read(ref _queuedSamples) > (long)MaxQueuedSeconds * rate)
        {
            _status = "FALLING BEHIND";
            return;
        }
        // Block layout: a 4-byte count in machine byte order, then the raw floats; 480 samples
        // make 4 + 1920 = 1924 bytes.
        var block = new byte[4 + samples.Length * 4];
        BitConverter.TryWriteBytes(block.AsSpan(0, 4), samples.Length);
        MemoryMarshal.AsBytes(samples).CopyTo(block.AsSpan(4));
        Interlocked.Add(ref _queuedSamples, samples.Length);
        Send(block);
    }

    public void Flush()
    {
        var process = _process;
        // A header-only block with count 0 serves as a marker; the writer subtracts nothing for
        // it.
        if (process != null && !process.HasExited) Send(BitConverter.GetBytes(0));
    }

    public void Reset()
    {
        var process = _process;
        // Count -1 is a second header-only marker, likewise not subtracted from the backlog.
        if (process != null && !process.HasExited) Send(BitConverter.GetBytes(-1));
    }

    public string TakeText()
    {
        if (_output.IsEmpty) return "";
        var text = new System.Text.StringBuilder();
        while (_output.TryDequeue(out var item)) text.Append(item);
        return text.ToString();
    }

    private void Send(byte[] block)
    {
        // After Stop calls CompleteAdding, Add throws InvalidOperationException and the block is
        // discarded.
        try { _blocks?.Add(block); }
        catch (InvalidOperationException) { }
    }

    private void Start(int rate)
    {
        Stop();
        _rate = rate;
        _ready = false;
        _status = "STARTING";
        try
        {
            // Every "{rate}" in the configured arguments becomes the sample rate.
            var arguments = _config.Arguments.Replace("{rate}", rate.ToString());
            var startInfo = new ProcessStartInfo(_config.Command, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            var process = System.Diagnostics.Process.Start(startInfo) ?? throw new InvalidOperationException("did not start");
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch (Exception) {}
            _process = process;
            _started = DateTime.UtcNow;
            _queuedSamples = 0;
            // Each child gets its own queue, so the writer of an earlier child only drains and
            // ends on its own collection.
            var blocks = new BlockingCollection<byte[]>();
            _blocks = blocks;
            var input = process.StandardInput.BaseStream;
            _writer = new Thread(() => Write(blocks, input)) { IsBackground = true, Name = "External CW decoder input" };
            _reader = new Thread(() => Read(process)) { IsBackground = true, Name = "External CW decoder output" };
            _writer.Start();
            _reader.Start();
            // Each non-blank stderr line overwrites LastError, so only the latest survives.
            process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) LastError = e.Data; };
            process.BeginErrorReadLine();
        }
        catch (Exception ex)
        {
            _process = null;
            _status = "WON'T START";
            LastError = ex.Message;
        }
    }
    public string? LastError { get; private set; }

    private void Write(BlockingCollection<byte[]> blocks, Stream input)
    {
        try
        {
            foreach (var block in blocks.GetConsumingEnumerable())
            {
                input.Write(block);
                input.Flush();
                var count = BitConverter.ToInt32(block, 0);
                // Only positive counts are subtracted, mirroring the additions made in Process.
                if (count > 0) Interlocked.Add(ref _queuedSamples, -count);
            }
        }
        catch (Exception) { }
        // Closing stdin gives the child end of input.
        try { input.Close(); } catch (Exception) {}
    }

    private void Read(Process process)
    {
        try
        {
            string? line;
            while ((line = process.StandardOutput.ReadLine()) != null)
            {
                try
                {
                    using var document = JsonDocument.Parse(line);
                    var root = document.RootElement;
                    // Each line is read as one JSON object; text, ready and error are checked in
                    // that order, and lines that fail to parse are skipped.
                    if (root.TryGetProperty("text", out var text)) _output.Enqueue(text.GetString() ?? "");
                    else if (root.TryGetProperty("ready", out _)) { _ready = true; _status = "READY"; }
                    else if (root.TryGetProperty("error", out var error))
                    {
                        _ready = false;
                        _status = "ERROR";
                        LastError = error.GetString();
                    }
                }
                catch (JsonException) { }
            }
        }
        catch (Exception) { }
        // Output ended; an ERROR status is kept so its cause stays visible.
        _ready = false;
        if (_status != "ERROR") _status = "STOPPED";
    }

    private void Stop()
    {
        var process = _process;
        _process = null;
        // Completing the queue lets the writer drain and close stdin; the child then gets 1.5 s to
        // exit before its process tree is killed.
        _blocks?.CompleteAdding();
        if (process != null)
        {
            try { if (!process.WaitForExit(1500)) process.Kill(true); } catch (Exception) { }
            _writer?.Join(1000);
            _reader?.Join(1000);
            process.Dispose();
            _blocks?.Dispose();
            _blocks = null;
        }
    }

    public void Dispose() => Stop();
}
