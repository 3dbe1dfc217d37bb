/*
 * Keeps a cached picture of a radio's state by connecting over TCP to a local port, writing a
 * fixed batch of semicolon-terminated text queries, and parsing the replies into an immutable
 * Snapshot. Callers on any thread queue text commands or raw byte requests. One background thread
 * drains both queues before each poll, so every socket read and write happens on that thread.
 * Status and the latest Snapshot are shared under _sync, and changes are announced through
 * ParamsChanged with a bit mask and through StatusChanged. When the connection fails, queued
 * writes are dropped and custom requests complete with an empty reply.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using RigParams = FT710Remote.OmniRig.RigParam;

namespace FT710Remote.OmniRig;

// Polls the rig over the local raw CAT port and forwards queued writes on a background thread.
internal sealed class OmniRigBridge : IDisposable
{
    // RigParamX masks of the parameters the rig reports and of those it accepts.
    public const int Readable = 0x7FFF87BE;
    public const int Writeable = 0x7FE1FF9E;
    private const int Modes = 0x7F800000;

    // One IF;FA;FB;VS;FT;TX;MD0;KP; write and the expected prefixed replies.
    private const string PollBatch = "IF;FA;FB;VS;FT;TX;MD0;KP;";
    /// <summary>
    /// Upper bound on the wait between loop passes; Send and SendCustom set _wake, which cuts the
    /// wait short.
    /// </summary>
    private const int PollIntervalMs = 300;

    private readonly int _port;
    private readonly Thread _thread;
    /// <summary>
    /// Set by Dispose on the caller's thread and read by the loop, so volatile keeps the loop from
    /// missing the write.
    /// </summary>
    private volatile bool _stop;
    /// <summary>
    /// Used only on the background thread and null while disconnected.
    /// </summary>
    private TcpClient? _client;
    private NetworkStream? _stream;
    /// <summary>
    /// Replaced as a whole under _sync, so readers of State get a consistent record.
    /// </summary>
    private Snapshot? _state;
    /// <summary>
    /// Touched only on the background thread; a successful parse resets it.
    /// </summary>
    private int _missedPolls;
    private readonly object _sync = new();
    private readonly ConcurrentQueue<string> _writes = new();
    private readonly ConcurrentQueue<CustomRequest> _custom = new();
    private readonly AutoResetEvent _wake = new(false);
    /// <summary>
    /// Starts as NotResponding, so the first good poll changes it and raises StatusChanged.
    /// </summary>
    private int _status = RigStatus.NotResponding;

    public OmniRigBridge(int rawCatPort)
    {
        _port = rawCatPort;
        // Polling starts as soon as the object is built; IsBackground keeps the thread from
        // holding the process open.
        _thread = new Thread(Run) { IsBackground = true, Name = "Omni-Rig bridge" };
        _thread.Start();
    }

    public int Status { get { lock (_sync) return _status; } }
    public Snapshot? State { get { lock (_sync) return _state; } }

    /// <summary>
    /// Frequencies and pitch are in Hz; the other fields hold single RigParam bits.
    /// </summary>
    internal sealed record Snapshot(
        int Freq,
        int FreqA,
        int FreqB,
        int Pitch,
        int RitOffset,
        int Rit,
        int Xit,
        int Vfo,
        int Split,
        int Tx,
        int Mode);

    /// <summary>
    /// A zero ReplyLength together with an empty ReplyEnd means no reply is awaited. Done receives
    /// the command and the reply bytes.
    /// </summary>
    private sealed record CustomRequest(byte[] Command, int ReplyLength, string ReplyEnd, Action<byte[], byte[]> Done);

    /// <summary>
    /// The argument is an OR of RigParam bits. Handlers run on the background thread.
    /// </summary>
    public event Action<int>? ParamsChanged;
    public event Action? StatusChanged;

    /// <summary>
    /// For example, 14074000 Hz becomes "FA014074000;"; clamping keeps the value at nine digits.
    /// </summary>
    public void SetFreqA(int hz) => Send($"FA{Clamp(hz):D9};");
    public void SetFreqB(int hz) => Send($"FB{Clamp(hz):D9};");

    // Writing Freq targets the VFO that currently receives.
    public void SetFreq(int hz)
    {
        var state = State;
        // With no snapshot yet, the write goes to VFO A.
        if (state is not null && IsB(state)) SetFreqB(hz);
        else SetFreqA(hz);
    }

    // KP is coded 00..75 in 10 Hz steps from 300 Hz.
    public void SetPitch(int hz) => Send($"KP{Math.Clamp((hz - 300) / 10, 0, 75):D2};");

    public void SetVfo(int param)
    {
        // The combined values send both VS and FT in one write; an unlisted value sends nothing.
        var cat = param switch
        {
            RigParams.VfoAA => "VS0;FT2;",
            RigParams.VfoAB => "VS0;FT3;",
            RigParams.VfoBA => "VS1;FT2;",
            RigParams.VfoBB => "VS1;FT3;",
            RigParams.VfoA => "VS0;",
            RigParams.VfoB => "VS1;",
            RigParams.VfoEqual => "AB;",
            RigParams.VfoSwap => "SV;",
            _ => null
        };
        if (cat is not null) Send(cat);
    }

    public void SetSplit(int param)
    {
        if (param == RigParams.SplitOn) Send("ST1;");
        else if (param == RigParams.SplitOff) Send("ST0;");
    }

    public void SetTx(int param)
    {
        if (param == RigParams.Tx) Send("TX1;");
        else if (param == RigParams.Rx) Send("TX0;");
    }

    public void SetMode(int param)
    {
        // The code is inserted after MD0, so CwU becomes "MD03;". An unlisted mode sends nothing.
        var cat = param switch
        {
            RigParams.CwU => "3",
            RigParams.CwL => "7",
            RigParams.SsbU => "2",
            RigParams.SsbL => "1",
            RigParams.DigU => "C",
            RigParams.DigL => "8",
            RigParams.Am => "5",
            RigParams.Fm => "4",
            _ => null
        };
        if (cat is not null) Send("MD0" + cat + ";");
    }

    /// <summary>
    /// Done is called on the background thread, after the reply or the timeout.
    /// </summary>
    public void SendCustom(byte[] command, int replyLength, string replyEnd, Action<byte[], byte[]> done)
    {
        _custom.Enqueue(new CustomRequest(command, replyLength, replyEnd, done));
        _wake.Set();
    }

    private void Send(string commands)
    {
        // Queued strings go out in enqueue order ahead of the next poll.
        _writes.Enqueue(commands);
        _wake.Set();
    }

    /// <summary>
    /// Negative values become 0, and the upper limit is the largest nine-digit number, so the D9
    /// format never widens.
    /// </summary>
    private static int Clamp(int hz) => Math.Clamp(hz, 0, 999_999_999);
    private static bool IsB(Snapshot s) => s.Vfo is RigParams.VfoBA or RigParams.VfoBB or RigParams.VfoB;

    /// <summary>
    /// Each pass connects if needed, flushes writes, runs custom requests, polls, and then waits.
    /// </summary>
    private void Run()
    {
        while (!_stop)
        {
            try
            {
                if (!EnsureConnected())
                {
                    // Pending commands are not replayed after a reconnect, and custom callbacks
                    // still get an answer.
                    DropPending();
                    SetStatus(RigStatus.NotResponding);
                    // A new Send wakes this wait early and triggers an immediate reconnect
                    // attempt.
                    _wake.WaitOne(1000);
                    continue;
                }
                while (_writes.TryDequeue(out var cat)) Write(cat);
                while (_custom.TryDequeue(out var request)) RunCustom(request);
                Poll();
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or InvalidOperationException)
            {
                Disconnect();
                DropPending();
                SetStatus(RigStatus.NotResponding);
            }
            // This wait also runs after a caught failure, which spaces out reconnect attempts.
            _wake.WaitOne(PollIntervalMs);
        }
        Disconnect();
    }

    // Queued writes are discarded; custom requests complete with an empty reply.
    private void DropPending()
    {
        while (_writes.TryDequeue(out _)) { }
        while (_custom.TryDequeue(out var request))
        {
            // A throwing callback is ignored so the remaining requests are still answered.
            try { request.Done(request.Command, []); }
            catch { }
        }
    }

    private bool EnsureConnected()
    {
        // Connected reflects the last socket operation, so a vanished peer shows up later as a
        // zero-byte read or an exception.
        if (_client is { Connected: true } && _stream is not null) return true;
        Disconnect();
        var client = new TcpClient { NoDelay = true };
        try
        {
            // Waits one second for the connection. A timeout or a failed connect disposes the
            // client and reports false.
            if (!client.ConnectAsync("127.0.0.1", _port).Wait(1000))
            {
                client.Dispose();
                return false;
            }
        }
        catch (Exception)
        {
            client.Dispose();
            return false;
        }
        _client = client;
        _stream = client.GetStream();
        return true;
    }

    private void Disconnect()
    {
        try { _stream?.Dispose(); } catch { }
        try { _client?.Dispose(); } catch { }
        _stream = null;
        _client = null;
    }

    private void Write(string text)
    {
        var data = Encoding.ASCII.GetBytes(text);
        // Callers run only after EnsureConnected succeeded, so _stream is set.
        _stream!.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Order matches the queries in PollBatch, and "MD" also matches the MD0 reply.
    /// </summary>
    private static readonly string[] PollPrefixes = ["IF", "FA", "FB", "VS", "FT", "TX", "MD", "KP"];

    private void Poll()
    {
        Write(PollBatch);
        // Returns once eight frames arrive or after 1.2 seconds, whichever comes first.
        var received = ReadFrames(PollPrefixes.Length, TimeSpan.FromMilliseconds(1200));
        // Pair replies by prefix so an unanswered query cannot shift the answers behind it.
        var replies = new Dictionary<string, string>(StringComparer.Ordinal);
        // A frame that matches no prefix is ignored, and a later frame with the same prefix
        // overwrites the earlier one.
        foreach (var frame in received)
            foreach (var prefix in PollPrefixes)
                if (frame.StartsWith(prefix, StringComparison.Ordinal))
                {
                    replies[prefix] = frame;
                    break;
                }
        var snapshot = Parse(replies);
        // Null only when the IF reply is missing or has the wrong length.
        if (snapshot is null)
        {
            // Only three failed polls in a row mark the rig as not responding.
            if (++_missedPolls >= 3) SetStatus(RigStatus.NotResponding);
            return;
        }
        _missedPolls = 0;

        bool online;
        int changed;
        lock (_sync)
        {
            online = _status == RigStatus.Online;
            var before = _state;
            // The first poll after going online reports every parameter.
            changed = (before is not null && online) ? Changes(before, snapshot) : AllParams(snapshot);
            _state = snapshot;
        }
        // Events are raised after the lock is released, so handlers can read State and Status.
        SetStatus(RigStatus.Online);
        if (changed != 0) ParamsChanged?.Invoke(changed);
    }

    /// <summary>
    /// Splits the byte stream at each ';'. Every complete frame in a read is added, so the result
    /// can exceed count, and an incomplete trailing frame is not returned.
    /// </summary>
    private List<string> ReadFrames(int count, TimeSpan timeout)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        var buffer = new byte[256];
        var deadline = DateTime.UtcNow + timeout;
        while (result.Count < count && DateTime.UtcNow < deadline)
        {
            var n = ReadSome(buffer);
            // -1 means nothing arrived within 50 ms; the loop then rechecks the deadline.
            if (n < 0) continue;
            for (var i = 0; i < n; i++)
            {
                // Each byte is cast straight to a char.
                var ch = (char)buffer[i];
                current.Append(ch);
                if (ch == ';')
                {
                    result.Add(current.ToString());
                    current.Clear();
                }
            }
        }
        return result;
    }
    private int ReadSome(byte[] buffer)
    {
        // Waits up to 50,000 microseconds (50 ms) for readable data.
        if (!_client!.Client.Poll(50_000, SelectMode.SelectRead)) return -1;
        var n = _stream!.Read(buffer, 0, buffer.Length);
        // Zero bytes after a readable signal means the peer closed; Run catches the IOException
        // and reconnects.
        if (n == 0) throw new IOException("710 Console closed the CAT share connection.");
        return n;
    }

    // Collects the reply until ReplyLength bytes arrive or it ends with ReplyEnd, for at most a second.
    private void RunCustom(CustomRequest request)
    {
        // The command bytes are written unchanged.
        _stream!.Write(request.Command, 0, request.Command.Length);
        var reply = new List<byte>();
        var buffer = new byte[256];
        var deadline = DateTime.UtcNow + TimeSpan.FromMilliseconds(1000);
        // With no reply expected, the loop is skipped and Done gets an empty reply at once.
        var hasReply = request.ReplyLength > 0 || request.ReplyEnd.Length > 0;
        while (hasReply && DateTime.UtcNow < deadline)
        {
            var n = ReadSome(buffer);
            if (n < 0) continue;
            reply.AddRange(buffer.AsSpan(0, n).ToArray());
            // The check runs after each read, so the reply can exceed ReplyLength. For example,
            // with ReplyLength 5, reads of 3 and 4 bytes stop the loop at 7 bytes.
            if ((request.ReplyLength > 0 && reply.Count >= request.ReplyLength) ||
                (request.ReplyEnd.Length > 0 && Encoding.ASCII.GetString([.. reply]).EndsWith(request.ReplyEnd, StringComparison.Ordinal)))
                break;
        }
        // A throwing callback is ignored so the loop keeps running.
        try { request.Done(request.Command, [.. reply]); }
        catch { }
    }

    private void SetStatus(int status)
    {
        bool changed;
        lock (_sync)
        {
            changed = _status != status;
            _status = status;
        }
        if (changed) StatusChanged?.Invoke();
    }

    // IF is required; the other replies fall back to defaults when missing or malformed.
    internal static Snapshot? Parse(IReadOnlyDictionary<string, string> replies)
    {
        // IF must be exactly 28 characters. The frequency is at index 5 (9 digits), the RIT offset
        // at 14 (5 characters), and the RIT and XIT flags at 19 and 20.
        if (!replies.TryGetValue("IF", out var IF) || IF.Length != 28) return null;
        var freq = ParseInt(IF, 5, 9);
        var rit = IF[19] == '1' ? RigParams.RitOn : RigParams.RitOff;
        var xit = IF[20] == '1' ? RigParams.XitOn : RigParams.XitOff;
        var ritOffset = ParseInt(IF, 14, 5);

        // A valid FA or FB reply is "FA" or "FB" plus 9 digits plus ';'. Without one, FreqA falls
        // back to the IF frequency and FreqB to 0.
        var freqA = replies.TryGetValue("FA", out var FA) && FA.Length == 12 ? ParseInt(FA, 2, 9) : freq;
        var freqB = replies.TryGetValue("FB", out var FB) && FB.Length == 12 ? ParseInt(FB, 2, 9) : 0;

        var vs = replies.TryGetValue("VS", out var VS) && VS.Length >= 4 && VS[2] == '1';
        var ft = replies.TryGetValue("FT", out var FT) && FT.Length >= 4 && FT[2] == '1';
        // VS picks the receive VFO and FT the transmit VFO. For example, VS1 with FT1 gives VfoBB,
        // and VS1 with FT0 gives VfoBA.
        var vfo = (vs, ft) switch
        {
            (false, false) => RigParams.VfoAA,
            (false, true) => RigParams.VfoAB,
            (true, false) => RigParams.VfoBA,
            _ => RigParams.VfoBB,
        };
        // Split is on when the transmit VFO is not the receive VFO.
        var split = vs != ft ? RigParams.SplitOn : RigParams.SplitOff;
        // Any TX digit other than '0' counts as transmitting.
        var tx = replies.TryGetValue("TX", out var TX) && TX.Length >= 4 && TX[2] != '0'
            ? RigParams.Tx : RigParams.Rx;
        // The reply reads "MD0" plus the code, so the code is at index 3.
        var mode = replies.TryGetValue("MD", out var MD) && MD.Length >= 5 ? ModeFromCode(MD[3]) : RigParams.Unknown;
        // This reverses SetPitch: for example, KP40 gives 40*10+300 = 700 Hz. A missing reply
        // gives 0.
        var pitchHz = replies.TryGetValue("KP", out var KP) && KP.Length >= 5
            ? ParseInt(KP, 2, 2) * 10 + 300 : 0;

        return new Snapshot(freq, freqA, freqB, pitchHz, ritOffset, rit, xit, vfo, split, tx, mode);
    }

    // MD codes map to the nearest mode parameter.
    internal static int ModeFromCode(char code) => char.ToUpperInvariant(code) switch
    {
        '1' => RigParams.SsbL, '2' => RigParams.SsbU, '3' => RigParams.CwU,
        '4' => RigParams.Fm, '5' => RigParams.Am, '6' or '8' => RigParams.DigL,
        '7' => RigParams.CwL, '9' => RigParams.DigU, 'A' or 'B' or 'E' or 'F' => RigParams.Fm,
        'C' => RigParams.DigU, 'D' => RigParams.Am, _ => RigParams.Unknown,
    };

    /// <summary>
    /// Returns 0 when the range runs past the end or the text is not numeric. A leading sign is
    /// accepted, so "-0100" gives -100.
    /// </summary>
    private static int ParseInt(string text, int start, int length) =>
        start + length <= text.Length && int.TryParse(text.AsSpan(start, length), out var value) ? value : 0;

    /// <summary>
    /// A changed numeric field adds its fixed bit. A changed state field adds the new value's bit,
    /// so a VfoAA to VfoAB change adds VfoAB.
    /// </summary>
    internal static int Changes(Snapshot a, Snapshot b)
    {
        var changed = 0;
        if (a.Freq != b.Freq) changed |= RigParams.Freq;
        if (a.FreqA != b.FreqA) changed |= RigParams.FreqA;
        if (a.FreqB != b.FreqB) changed |= RigParams.FreqB;
        if (a.Pitch != b.Pitch) changed |= RigParams.Pitch;
        if (a.RitOffset != b.RitOffset) changed |= RigParams.RitOffset;
        if (a.Rit != b.Rit) changed |= b.Rit;
        if (a.Xit != b.Xit) changed |= b.Xit;
        if (a.Vfo != b.Vfo) changed |= b.Vfo;
        if (a.Split != b.Split) changed |= b.Split;
        if (a.Tx != b.Tx) changed |= b.Tx;
        if (a.Mode != b.Mode) changed |= b.Mode;
        return changed;
    }

    // Every numeric parameter plus the current state bits.
    private static int AllParams(Snapshot s) =>
        RigParams.Freq | RigParams.FreqA | RigParams.FreqB | RigParams.Pitch | RigParams.RitOffset
        | s.Rit | s.Xit | s.Vfo | s.Split | s.Tx | s.Mode;

    public void Dispose()
    {
        // The stop flag is set before _wake so the woken loop sees it and exits.
        _stop = true;
        _wake.Set();
        // Join is bounded at two seconds. A thread still busy then waits on _wake once more, so
        // _wake is disposed only after the thread has exited.
        if (_thread.Join(2000)) _wake.Dispose();
    }
}
