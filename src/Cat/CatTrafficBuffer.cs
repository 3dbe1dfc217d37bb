/*
 * Keeps a bounded, thread-safe log of CAT traffic, turning each CatTransaction or RigctlTrace into
 * one or more CatTrafficEntry rows. Add updates the queue under the lock and drops the oldest
 * entry once Capacity is reached, then raises Changed outside the lock. Snapshot copies the queue
 * under the same lock, so readers never see a half-applied update.
 */
using System;
using System.Collections.Generic;

namespace FT710Remote.Cat;

/// <summary>
/// Client holds a client id or "RADIO" for rows on the radio side, and Direction holds a
/// one-character marker.
/// </summary>
public sealed record CatTrafficEntry(
    DateTimeOffset Timestamp,
    string Client,
    string Direction,
    string Text);

public sealed class CatTrafficBuffer
{
    public const int DefaultCapacity = 500;
    private readonly object _lock = new();
    private readonly Queue<CatTrafficEntry> _entries;

    public CatTrafficBuffer(int capacity = DefaultCapacity)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        Capacity = capacity;
        _entries = new Queue<CatTrafficEntry>(capacity);
    }

    public int Capacity { get; }
    public event Action? Changed;

    /// <summary>
    /// Writes one or two request rows, then at most one outcome row. A queued transaction from a
    /// client other than "console" that has started gets two rows at their own timestamps; every
    /// other transaction gets one row at CompletedAt.
    /// </summary>
    public void Record(CatTransaction transaction)
    {
        // The "0" format rounds the durations, so 12.4 ms of queue time and 35.6 ms of CAT time
        // become " [queue 12 ms, CAT 36 ms]". The suffix is empty when the transaction was never
        // queued.
        var latency = transaction.SubmittedAt is null
            ? ""
            : $" [queue {transaction.QueueDuration.TotalMilliseconds:0} ms, CAT {transaction.Duration.TotalMilliseconds:0} ms]";
        if (transaction.SubmittedAt is { } queued &&
            transaction.PhysicalStartedAt is { } started &&
            transaction.ClientId != "console")
        {
            Add(new CatTrafficEntry(queued, transaction.ClientId, "·", "CatBroker request queued: " + transaction.Command));
            Add(new CatTrafficEntry(started, transaction.ClientId, "→", "physical CAT command written: " + transaction.Command));
        }
        else
        {
            Add(new CatTrafficEntry(
                transaction.CompletedAt,
                transaction.ClientId,
                "→",
                transaction.Command + latency));
        }
        // Outcome priority: an error first, then a response, then TIMEOUT when a reply was
        // expected, and otherwise a completion row only for a queued transaction from a client
        // other than "console".
        if (transaction.Error is not null)
        {
            Add(new CatTrafficEntry(
                transaction.CompletedAt,
                "RADIO",
                "✕",
                transaction.SubmittedAt is null
                    ? transaction.Error.Message
                    : "CAT transaction failed" + latency + ": " + transaction.Error.Message));
        }
        else if (transaction.Response is not null)
        {
            Add(new CatTrafficEntry(
                transaction.CompletedAt,
                "RADIO",
                "→",
                transaction.SubmittedAt is null
                    ? transaction.Response
                    : "radio reply received" + latency + ": " + transaction.Response));
        }
        else if (transaction.ExpectedReply)
        {
            Add(new CatTrafficEntry(
                transaction.CompletedAt,
                "RADIO",
                "✕",
                transaction.SubmittedAt is null ? "TIMEOUT" : "TIMEOUT" + latency));
        }
        else if (transaction.SubmittedAt is not null && transaction.ClientId != "console")
        {
            Add(new CatTrafficEntry(transaction.CompletedAt, "RADIO", "✓", "CAT set completed" + latency));
        }
    }

    public void RecordRigctl(RigctlTrace trace)
    {
        // Detail that is null or only whitespace adds nothing to the text.
        var detail = string.IsNullOrWhiteSpace(trace.Detail) ? "" : " · " + trace.Detail;
        Add(new CatTrafficEntry(
            trace.Timestamp,
            $"{trace.ClientId} #{trace.CommandId}",
            "·",
            trace.Stage + ": " + trace.Command + detail));
    }

    public IReadOnlyList<CatTrafficEntry> Snapshot()
    {
        lock (_lock) return _entries.ToArray();
    }

    private void Add(CatTrafficEntry entry)
    {
        lock (_lock)
        {
            // Keeps the count at Capacity; with 500, the 501st entry pushes out the first.
            if (_entries.Count == Capacity)
                _entries.Dequeue();
            _entries.Enqueue(entry);
        }
        // Raised outside the lock, with handler exceptions swallowed.
        try { Changed?.Invoke(); } catch { }
    }
}
