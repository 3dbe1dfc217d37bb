/*
 * Correlates timing for rigctl requests with the CAT transactions they cause and keeps a bounded,
 * filtered history of both. RecordRigctl handles trace events: events with a positive CommandId
 * create or extend a per-command Builder, and the rest go into a capped lifecycle queue plus a
 * table of first occurrences. RecordCat later finds the Builder with the same id through
 * CorrelationId and fills in submit, gate, write, reply and release times, counting retries and
 * timeouts. A CAT transaction whose id has no Builder yet is dropped, so the rigctl trace must
 * come first. All state sits behind one lock, and the snapshot methods turn Builders into records
 * whose millisecond durations come from monotonic ticks. Text is stored only after the Safe*
 * filters pass it by shape or swap in a placeholder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace FT710Remote.Cat;

/// <summary>
/// In-memory timing correlation for the CAT Share by-request path.
/// </summary>
public sealed class CatShareTimingRecorder
{
    /// <summary>
    /// Count cap on _transactions; once it is exceeded, Prune evicts the entries with the smallest
    /// ReceivedTicks.
    /// </summary>
    public const int MaximumTransactions = 8000;
    /// <summary>
    /// Cap on the lifecycle queue; the oldest events are dequeued once it is exceeded.
    /// </summary>
    public const int MaximumLifecycleEvents = 512;
    /// <summary>
    /// Age window compared against ReceivedAt; "now" is the incoming event's timestamp, or the wall
    /// clock in Snapshot.
    /// </summary>
    public static readonly TimeSpan MaximumAge = TimeSpan.FromMinutes(10);
    /// <summary>
    /// One lock guards every collection and the disconnect flag below; the counters are also
    /// updated with Interlocked so their getters can skip the lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<long, Builder> _transactions = new();
    /// <summary>
    /// Holds the first transaction seen for each startup command type; Prune never touches it, so
    /// these entries outlive the age and count limits.
    /// </summary>
    private readonly Dictionary<string, Builder> _startupTransactions =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by fixed slot names such as "first-client"; each slot keeps only its first event.
    /// </summary>
    private readonly Dictionary<string, CatShareLifecycleEvent> _startupLifecycle =
        new(StringComparer.Ordinal);
    private readonly Queue<CatShareLifecycleEvent> _lifecycle = new();
    /// <summary>
    /// Set on disconnect and cleared on connect, so the next connect after a disconnect can fill
    /// the "first-reconnect" slot.
    /// </summary>
    private bool _clientDisconnected;
    private long _timeouts;
    private long _retries;

    /// <summary>
    /// Interlocked.Read gives atomic 64-bit reads without taking _gate.
    /// </summary>
    public long TimeoutCount => Interlocked.Read(ref _timeouts);
    public long RetryCount => Interlocked.Read(ref _retries);

    public void RecordRigctl(RigctlTrace trace)
    {
        lock (_gate)
        {
            // A non-positive command id marks a listener or connection event rather than a
            // command, so it never creates a Builder.
            if (trace.CommandId <= 0)
            {
                var lifecycleEvent = new CatShareLifecycleEvent(trace.Sequence, trace.Timestamp,
                    SafeClient(trace.ClientId), trace.Stage, SafeDetail(trace.Detail));
                RetainStartupLifecycle(lifecycleEvent);
                _lifecycle.Enqueue(lifecycleEvent);
                while (_lifecycle.Count > MaximumLifecycleEvents) _lifecycle.Dequeue();
                return;
            }
            // Pruning before the lookup means an expired entry with the same id is replaced by a
            // fresh Builder instead of being extended.
            Prune(trace.Timestamp);
            if (!_transactions.TryGetValue(trace.CommandId, out var item))
            {
                item = new Builder(trace.CommandId, SafeClient(trace.ClientId),
                    trace.Timestamp, trace.MonotonicTimestamp, CommandType(trace.Command),
                    SafeHamlibCommand(trace.Command));
                _transactions[trace.CommandId] = item;
                // TryAdd keeps only the first transaction of each startup type; later ones of that
                // type are ignored here.
                if (IsStartupCommandType(item.CommandType))
                    _startupTransactions.TryAdd(item.CommandType, item);
                // A second prune enforces the count cap after the insert; the oldest entry is
                // evicted, which is normally not the one just added.
                Prune(trace.Timestamp);
            }
            var detail = trace.Stage switch
            {
                "rigctl dispatch to CAT endpoint" => SafeCat(trace.Detail),
                "result returned to Hamlib client" => SafeHamlibReply(trace.Detail, item.CommandType),
                "raw rigctl request received" => SafeRawRequest(trace.Detail),
                "raw rigctl response returned" => SafeHamlibReply(trace.Detail, item.CommandType),
                "command received from Hamlib client" or "Hamlib command parsed" =>
                    $"waiting commands {Math.Max(0, trace.WaitingCommandCount)}",
                "Hamlib command queued" => $"queued commands {Math.Max(0, trace.WaitingCommandCount)}",
                "first command from client" => "first command on this TCP connection",
                "Hamlib command rejected" or "CAT Share exception" => SafeDetail(trace.Detail),
                _ => "<none>",
            };
            // Slow is false here; ToRecord sets it later from the computed durations.
            item.Events.Add(new CatShareTimingEvent(trace.Sequence, trace.Timestamp,
                trace.Stage, detail, Slow: false));
            // This stage supplies the end point for the total duration in ToRecord.
            if (trace.Stage == "result returned to Hamlib client")
            {
                item.ReturnedAt = trace.Timestamp;
                item.ReturnedTicks = trace.MonotonicTimestamp;
                item.SafeHamlibReply = SafeHamlibReply(trace.Detail, item.CommandType);
            }
        }
    }

    public void RecordCat(CatTransaction transaction)
    {
        // Transactions without a correlation id cannot be matched to a rigctl command and are
        // ignored.
        if (transaction.CorrelationId is not { } commandId) return;
        lock (_gate)
        {
            var completedStamp = transaction.CompletedStamp;
            Prune(completedStamp.Utc);
            // When no Builder exists (never traced, or already pruned), the transaction is
            // dropped.
            if (!_transactions.TryGetValue(commandId, out var item)) return;
            // A second call for the same id counts as a retry, because the first call is what sets
            // BrokerSubmittedAt.
            if (item.BrokerSubmittedAt is not null)
            {
                item.RetryCount++;
                Interlocked.Increment(ref _retries);
            }
            // The ??= pattern keeps first-attempt values for submit, acquire and write times,
            // while release and reply fields below are overwritten by each attempt.
            var submitted = item.BrokerSubmittedAt ??
                (item.BrokerSubmittedAt = transaction.SubmittedStamp.Utc);
            item.Priority = transaction.Priority.ToString().ToUpperInvariant();
            item.BrokerSubmittedTicks ??= transaction.SubmittedStamp.MonotonicTicks;
            // A zero monotonic tick means the gate stamp was never set. Falling back to the submit
            // or complete stamp gives a zero wait or hold instead of a bogus duration.
            var gateAcquired = transaction.GateAcquiredStamp.MonotonicTicks > 0
                ? transaction.GateAcquiredStamp
                : transaction.SubmittedStamp;
            var gateReleased = transaction.GateReleasedStamp.MonotonicTicks > 0
                ? transaction.GateReleasedStamp
                : transaction.CompletedStamp;
            var acquired = item.BrokerAcquiredAt ??
                (item.BrokerAcquiredAt = gateAcquired.Utc);
            item.BrokerAcquiredTicks ??= gateAcquired.MonotonicTicks;
            item.BrokerReleasedAt = gateReleased.Utc;
            item.BrokerReleasedTicks = gateReleased.MonotonicTicks;
            // Keeps the largest queue depth seen across attempts; null is treated as 0.
            item.BrokerQueueDepth = Math.Max(item.BrokerQueueDepth ?? 0,
                transaction.QueueDepthAtSubmit);
            var written = item.RadioWrittenAt ??
                (item.RadioWrittenAt = transaction.PhysicalWriteStamp.Utc);
            item.RadioWrittenTicks ??= transaction.PhysicalWriteStamp.MonotonicTicks;
            item.SafeRawCatCommand ??= SafeCat(transaction.Command);
            // Reply time is recorded only when a reply was expected; otherwise it is reset to
            // null.
            item.RadioReplyAt = transaction.ExpectedReply ? completedStamp.Utc : null;
            item.RadioReplyTicks = transaction.ExpectedReply
                ? completedStamp.MonotonicTicks : null;
            item.SafeRadioReply = SafeCatReply(transaction.Response);
            // Timeout here means a reply was expected and there is neither a response nor an
            // error. The global counter rises only the first time an item times out, while a
            // TimeoutException error sets the flag without counting.
            var timedOut = transaction.ExpectedReply && transaction.Response is null &&
                           transaction.Error is null;
            if (timedOut && !item.TimedOut) Interlocked.Increment(ref _timeouts);
            item.TimedOut |= timedOut || transaction.Error is TimeoutException;
            // Each call appends a full set of broker events, so a retry adds a second set, which
            // ToRecord interleaves by sequence.
            AddBrokerEvent(item, transaction.SubmittedStamp, "handed to CatBroker / CAT queue",
                $"queue depth {transaction.QueueDepthAtSubmit}", false);
            var gateWaitMs = ElapsedMs(transaction.SubmittedStamp.MonotonicTicks,
                gateAcquired.MonotonicTicks);
            AddBrokerEvent(item, gateAcquired, "CatBroker transaction gate acquired",
                $"waited {gateWaitMs:0.000} ms", gateWaitMs > 1_000);
            // Write latency is measured from submission, not from gate acquisition, so it includes
            // the gate wait.
            var writeMs = ElapsedMs(transaction.SubmittedStamp.MonotonicTicks,
                transaction.PhysicalWriteStamp.MonotonicTicks);
            AddBrokerEvent(item, transaction.PhysicalWriteStamp,
                "CAT command written to FT-710", SafeCat(transaction.Command), writeMs > 1_000);
            if (transaction.ExpectedReply)
            {
                var replyMs = ElapsedMs(transaction.PhysicalWriteStamp.MonotonicTicks,
                    transaction.CompletedStamp.MonotonicTicks);
                AddBrokerEvent(item, transaction.CompletedStamp,
                    item.TimedOut ? "FT-710 reply TIMEOUT" : "FT-710 reply received",
                    item.TimedOut ? "TIMEOUT" : SafeCatReply(transaction.Response),
                    replyMs > 1_000);
            }
            else
            {
                AddBrokerEvent(item, transaction.CompletedStamp, "CAT set completed",
                    "no reply expected", false);
            }
            // Hold time spans gate acquire to release, and any error's type and message are
            // appended to its detail.
            var heldMs = ElapsedMs(gateAcquired.MonotonicTicks, gateReleased.MonotonicTicks);
            AddBrokerEvent(item, gateReleased, "CatBroker transaction gate released",
                $"held {heldMs:0.000} ms" + (transaction.Error is null ? ""
                    : "; " + transaction.Error.GetType().Name + ": " + transaction.Error.Message),
                heldMs > 1_000);
        }
    }

    public IReadOnlyList<CatShareLifecycleEvent> LifecycleSnapshot()
    {
        // The array copy is made under the lock so callers can iterate it without holding _gate.
        lock (_gate) return _lifecycle.ToArray();
    }

    public IReadOnlyList<CatShareLifecycleEvent> StartupLifecycleSnapshot()
    {
        lock (_gate) return _startupLifecycle.Values
            .OrderBy(static item => item.Sequence).ToArray();
    }

    public IReadOnlyList<CatShareTimingRecord> Snapshot()
    {
        lock (_gate)
        {
            // Pruning here uses the wall clock, while the record methods use the event timestamps.
            Prune(DateTimeOffset.UtcNow);
            return _transactions.Values.OrderBy(item => item.ReceivedTicks)
                .Select(ToRecord).ToArray();
        }
    }

    /// <summary>
    /// No pruning here, so startup records stay available for the life of the recorder.
    /// </summary>
    public IReadOnlyList<CatShareTimingRecord> StartupSnapshot()
    {
        lock (_gate)
        {
            return _startupTransactions.Values.OrderBy(static item => item.ReceivedTicks)
                .Select(ToRecord).ToArray();
        }
    }

    private static CatShareTimingRecord ToRecord(Builder item)
    {
        // Total covers receipt to return to the client and stays null until the return stage has
        // been seen.
        var total = item.ReturnedTicks is { } returned
            ? ElapsedMs(item.ReceivedTicks, returned) : (double?)null;
        // Broker is submit-to-acquire wait, queue is submit-to-radio-write, rtt is write-to-reply,
        // and held is acquire-to-release. Each is null if either end is missing.
        var broker = item.BrokerSubmittedTicks is { } submitted &&
                     item.BrokerAcquiredTicks is { } acquired
            ? ElapsedMs(submitted, acquired) : (double?)null;
        var queue = item.BrokerSubmittedTicks is { } queuedAt &&
                    item.RadioWrittenTicks is { } written
            ? ElapsedMs(queuedAt, written) : (double?)null;
        var rtt = item.RadioWrittenTicks is { } sent &&
                  item.RadioReplyTicks is { } received
            ? ElapsedMs(sent, received) : (double?)null;
        var held = item.BrokerAcquiredTicks is { } gateAcquired &&
                   item.BrokerReleasedTicks is { } gateReleased
            ? ElapsedMs(gateAcquired, gateReleased) : (double?)null;
        // Events are ordered by sequence, and a stage is marked slow if it was flagged when added
        // or if its matching duration exceeds 1000 ms.
        var events = item.Events.OrderBy(static e => e.Sequence)
            .Select(e => e with { Slow = e.Slow || StageIsSlow(e.Stage, total, queue, rtt) })
            .ToArray();
        return new CatShareTimingRecord(item.CommandId, item.ClientId, item.Priority,
            item.CommandType, item.SafeCommandText, item.ReceivedAt,
            item.BrokerSubmittedAt, item.BrokerAcquiredAt, item.BrokerQueueDepth,
            item.RadioWrittenAt, item.SafeRawCatCommand, item.RadioReplyAt,
            item.SafeRadioReply, item.ReturnedAt, item.BrokerReleasedAt,
            item.SafeHamlibReply, total, broker, queue, rtt, held, item.TimedOut,
            item.RetryCount, events);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, and comparing a null double? with &gt; gives false, so
    /// missing durations never mark a stage slow.
    /// </summary>
    private static bool StageIsSlow(string stage, double? total, double? queue, double? rtt) =>
        stage == "result returned to Hamlib client" && total > 1_000 ||
        stage == "CAT command written to FT-710" && queue > 1_000 ||
        (stage == "FT-710 reply received" || stage == "FT-710 reply TIMEOUT") && rtt > 1_000;

    private static void AddBrokerEvent(Builder item, CatTimingStamp stamp, string stage,
        string detail, bool slow) =>
        item.Events.Add(new CatShareTimingEvent(stamp.Sequence, stamp.Utc, stage,
            detail ?? "<none>", slow));

    /// <summary>
    /// Only these command types are retained in _startupTransactions.
    /// </summary>
    private static bool IsStartupCommandType(string commandType) => commandType
        is "GET_FREQUENCY" or "SET_FREQUENCY"
        or "GET_MODE" or "SET_MODE" or "GET_PTT" or "SET_PTT";

    /// <summary>
    /// Trace: connect fills "first-client"; disconnect fills "first-disconnect" and sets the flag;
    /// the next connect fails the first-client TryAdd, sees the flag, and fills "first-reconnect".
    /// Later events leave all slots unchanged.
    /// </summary>
    private void RetainStartupLifecycle(CatShareLifecycleEvent item)
    {
        switch (item.Stage)
        {
            case "rigctl listener bind/start":
                _startupLifecycle.TryAdd("listener-bind", item);
                break;
            case "rigctl listener ready":
                _startupLifecycle.TryAdd("listener-ready", item);
                break;
            case "TCP client connected":
                if (!_startupLifecycle.TryAdd("first-client", item) && _clientDisconnected)
                    _startupLifecycle.TryAdd("first-reconnect", item);
                _clientDisconnected = false;
                break;
            case "TCP client disconnected":
                _startupLifecycle.TryAdd("first-disconnect", item);
                _clientDisconnected = true;
                break;
        }
    }

    private void Prune(DateTimeOffset now)
    {
        var cutoff = now - MaximumAge;
        // Keys are copied with ToArray first, because removing from the dictionary while
        // enumerating it would throw.
        foreach (var id in _transactions.Where(pair => pair.Value.ReceivedAt < cutoff)
                     .Select(pair => pair.Key).ToArray())
            _transactions.Remove(id);
        while (_transactions.Count > MaximumTransactions)
            _transactions.Remove(_transactions.MinBy(pair => pair.Value.ReceivedTicks).Key);
    }

    /// <summary>
    /// Stopwatch.GetElapsedTime converts the tick difference to a TimeSpan; stamps out of order are
    /// clamped to 0 ms.
    /// </summary>
    private static double ElapsedMs(long start, long end) =>
        Math.Max(0, Stopwatch.GetElapsedTime(start, end).TotalMilliseconds);

    /// <summary>
    /// Client ids that don't match the numbered pattern or the server name collapse to a generic
    /// "rigctl-client".
    /// </summary>
    private static string SafeClient(string value) =>
        System.Text.RegularExpressions.Regex.IsMatch(value, @"^rigctl-client-\d+$",
            RegexOptions.CultureInvariant) || value == "rigctl-server"
            ? value : "rigctl-client";

    private static string SafeDetail(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "<none>";
        var single = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Line breaks become spaces, and text longer than 256 characters is cut and marked with an
        // ellipsis.
        return single.Length > 256 ? single[..256] + "…" : single;
    }

    /// <summary>
    /// FirstCommandToken maps the uppercase single letters to *_set names before lowercasing. So "F
    /// 14074000" yields SET_FREQUENCY while "f" yields GET_FREQUENCY.
    /// </summary>
    internal static string CommandType(string value) =>
        FirstCommandToken(value).ToLowerInvariant() switch
        {
            "\\get_freq" or "f" => "GET_FREQUENCY",
            "f_set" => "SET_FREQUENCY",
            "\\get_mode" or "m" => "GET_MODE",
            "m_set" => "SET_MODE",
            "\\get_ptt" or "t" => "GET_PTT",
            "t_set" => "SET_PTT",
            "\\get_vfo" or "v" => "GET_VFO",
            "v_set" or "\\set_vfo" => "SET_VFO",
            "\\chk_vfo" => "CHECK_VFO",
            "\\dump_state" => "DUMP_STATE",
            "\\quit" or "q" => "QUIT",
            _ => "UNSUPPORTED",
        };

    internal static string SafeHamlibCommand(string value)
    {
        // A null separator array splits on any whitespace, and empty entries are dropped.
        var parts = value.Trim().Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "<empty>";
        var head = parts[0];
        // A leading + , ; or | is set aside and added back in front of the output text.
        var extended = head.Length > 0 && head[0] is '+' or ',' or ';' or '|';
        char prefix = extended ? head[0] : '\0';
        if (extended) head = head[1..];
        var prefixText = prefix == '\0' ? "" : prefix.ToString();
        // Read commands, including lowercase letters and long names, return only their name and
        // drop any arguments. The uppercase single letters are excluded so they fall through to
        // the set cases below.
        if (head.ToLowerInvariant() is "f" or "m" or "t" or "v" or "q" or
                "\\get_freq" or "\\get_mode" or "\\get_ptt" or "\\get_vfo" or
                "\\chk_vfo" or "\\dump_state" or "\\quit" &&
            head is not ("F" or "M" or "T" or "V"))
            return prefixText + head;
        switch (head)
        {
            // Set commands are echoed only when their arguments pass checks. For example, "F
            // 14074000" stays as is, while "F abc" falls to default and becomes "UNSUPPORTED F".
            case "F" when parts.Length == 2 && double.TryParse(parts[1], out _):
                return prefixText + "F " + parts[1];
            // Mode must be in the allowed list, and an optional third token must parse as an int,
            // as in "M USB 2400".
            case "M" when parts.Length is 2 or 3 && IsSafeMode(parts[1]) &&
                          (parts.Length == 2 || int.TryParse(parts[2], out _)):
                return prefixText + head + " " + string.Join(' ', parts.Skip(1));
            case "T" when parts.Length == 2 && parts[1] is "0" or "1" or "2" or "3":
                return prefixText + "T " + parts[1];
            case "T" when parts.Length == 3 && IsSafeVfo(parts[1]) && parts[2] is "0" or "1" or "2" or "3":
                return prefixText + "T " + parts[1] + " " + parts[2];
            case "V" when parts.Length == 2 && IsSafeVfo(parts[1]):
                return prefixText + "V " + parts[1];
            default:
                // Anything else keeps only its command name, and only if that name is at most 24
                // plain characters; otherwise the name itself is omitted.
                return head.Length > 0 && IsSafeToken(head)
                    ? "UNSUPPORTED " + prefixText + head : "UNSUPPORTED <command omitted>";
        }
    }

    private static string FirstCommandToken(string value)
    {
        var head = value.Trim().Split(null as char[], StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault() ?? "";
        if (head.Length > 0 && head[0] is '+' or ',' or ';' or '|') head = head[1..];
        return head switch { "F" => "f_set", "M" => "m_set", "T" => "t_set", "V" => "v_set", _ => head };
    }

    private static bool IsSafeToken(string value) => value.Length <= 24 &&
        System.Text.RegularExpressions.Regex.IsMatch(value, @"^[A-Za-z0-9+_.-]+$",
            RegexOptions.CultureInvariant);

    private static bool IsSafeMode(string value) => value.ToUpperInvariant()
        is "USB" or "LSB" or "CW" or "CWR" or "AM" or "FM" or "PKTLSB" or "PKTUSB" or
            "PKTFM" or "RTTY" or "RTTYR" or "WFM" or "DATA-U" or "DIG";

    private static bool IsSafeVfo(string value) => value.ToUpperInvariant()
        is "VFOA" or "VFOB" or "MAIN" or "SUB" or "RX" or "TX" or "CURRVFO";

    /// <summary>
    /// Only CAT strings of the frequency, mode or TX shape, at most 64 characters, pass; all others
    /// are replaced.
    /// </summary>
    private static string SafeCat(string? value) => value is not null && value.Length <= 64 &&
        System.Text.RegularExpressions.Regex.IsMatch(value, @"^(FA\d*|MD0[0-9A-F]*|TX[0-3]?);$",
            RegexOptions.CultureInvariant)
        ? value : "<CAT command redacted>";

    /// <summary>
    /// A reply passes only as 2–10 capital letters, optional letters, digits or signs, and a final
    /// semicolon, within 128 characters.
    /// </summary>
    private static string SafeCatReply(string? value) => string.IsNullOrEmpty(value)
            ? "<none>"
            : value.Length <= 128 && System.Text.RegularExpressions.Regex.IsMatch(
                  value, @"^[A-Z]{2,10}[0-9A-Z+.-]*;$", RegexOptions.CultureInvariant)
                ? value : "<radio reply redacted>";

    private static string SafeHamlibReply(string? value, string commandType)
    {
        if (string.IsNullOrEmpty(value)) return "<none>";
        // Carriage returns are removed and trailing newlines trimmed; interior newlines stay for
        // matching and are escaped as "\n" in the stored text.
        var text = value.Replace("\r", "", StringComparison.Ordinal).TrimEnd('\n');
        if (text.Length > 1024) return "<reply omitted>";
        // The expected reply shape depends on the command type, and set or unknown types accept
        // only an RPRT status line. For example, a GET_MODE reply "USB\n2400" matches and is
        // stored as "USB\\n2400".
        var pattern = commandType switch
        {
            "GET_FREQUENCY" or "GET_PTT" => @"^-?\d+$",
            "GET_MODE" => @"^[A-Z0-9_-]+\n\d+$",
            "GET_VFO" or "SET_VFO" => @"^(VFOA|VFOB|RPRT -?\d+)$",
            "DUMP_STATE" => @"^[A-Za-z0-9_+ .\-=\n]+$",
            _ => @"^RPRT -?\d+$",
        };
        return System.Text.RegularExpressions.Regex.IsMatch(text, pattern,
            RegexOptions.CultureInvariant)
            ? text.Replace("\n", "\\n", StringComparison.Ordinal) : "<REDACTED>";
    }

    private static string SafeRawRequest(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "<empty>";
        // Only the command name is kept, and arguments are only counted; for example, "+F
        // 14074000" becomes "+F (1 argument(s))".
        var parts = value.Trim()
            .Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return "<empty>";
        var head = parts[0];
        var prefixText = "";
        if (head.Length > 0 && head[0] is '+' or ',' or ';' or '|')
        {
            prefixText = head[0].ToString();
            head = head[1..];
        }
        // The character class also admits backslash, so long command names starting with a
        // backslash pass.
        return head.Length <= 24 && System.Text.RegularExpressions.Regex.IsMatch(
            head, @"^[A-Za-z0-9_\\\\.-]+$", RegexOptions.CultureInvariant)
            ? $"{prefixText}{head} ({parts.Length - 1} argument(s))"
            : "<request redacted>";
    }

    /// <summary>
    /// Mutable per-command accumulator that is only touched under _gate; a startup entry and
    /// _transactions can share the same instance.
    /// </summary>
    private sealed class Builder(long commandId, string clientId, DateTimeOffset receivedAt,
        long receivedTicks, string commandType, string safeCommandText)
    {
        public long CommandId { get; } = commandId;
        public string ClientId { get; } = clientId;
        /// <summary>
        /// This default stays when no CAT transaction was ever matched to the command.
        /// </summary>
        public string Priority { get; set; } = "CACHE / NO CAT QUEUE";
        public string CommandType { get; } = commandType;
        public string SafeCommandText { get; } = safeCommandText;
        public DateTimeOffset ReceivedAt { get; } = receivedAt;
        public long ReceivedTicks { get; } = receivedTicks;
        public DateTimeOffset? BrokerSubmittedAt { get; set; }
        public long? BrokerSubmittedTicks { get; set; }
        public DateTimeOffset? BrokerAcquiredAt { get; set; }
        public long? BrokerAcquiredTicks { get; set; }
        public DateTimeOffset? BrokerReleasedAt { get; set; }
        public long? BrokerReleasedTicks { get; set; }
        public int? BrokerQueueDepth { get; set; }
        public DateTimeOffset? RadioWrittenAt { get; set; }
        public long? RadioWrittenTicks { get; set; }
        public string? SafeRawCatCommand { get; set; }
        public DateTimeOffset? RadioReplyAt { get; set; }
        public long? RadioReplyTicks { get; set; }
        public string? SafeRadioReply { get; set; }
        public DateTimeOffset? ReturnedAt { get; set; }
        public long? ReturnedTicks { get; set; }
        public string? SafeHamlibReply { get; set; }
        public bool TimedOut { get; set; }
        public int RetryCount { get; set; }
        public List<CatShareTimingEvent> Events { get; } = [];
    }
}
