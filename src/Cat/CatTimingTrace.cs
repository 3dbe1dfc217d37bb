using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace FT710Remote.Cat;
/// <summary>
/// Wall-clock and monotonic identity shared by a PC CAT command and the response it triggers.
/// UTC gives human log correlation; the monotonic value is safe for elapsed-latency math.
/// </summary>
public readonly record struct CatTimingStamp(DateTimeOffset Utc, long MonotonicTicks, long Sequence)
{
    /// <summary>
    /// A process-wide counter, so sequences are unique across threads but restart at each launch.
    /// </summary>
    private static long _nextSequence;

    public static CatTimingStamp Capture() => new(
        DateTimeOffset.UtcNow, Stopwatch.GetTimestamp(), Interlocked.Increment(ref _nextSequence));
}

/// <summary>Correlates every internal timing event produced by one CAT command.</summary>
internal static class CatTimingContext
{
    /// <summary>
    /// AsyncLocal carries the command id across awaits into the work that a command triggers.
    /// </summary>
    private static readonly AsyncLocal<long?> CurrentCommand = new();
    public static long? CommandId => CurrentCommand.Value;

    public static IDisposable Begin(long commandId)
    {
        // The outer id is saved so nested scopes restore it when disposed instead of clearing it.
        var previous = CurrentCommand.Value;
        CurrentCommand.Value = commandId;
        return new Scope(previous);
    }

    private sealed class Scope : IDisposable
    {
        private long? _previous;
        public Scope(long? previous) => _previous = previous;
        public void Dispose() => CurrentCommand.Value = _previous;
    }
}
/// <summary>One bounded live timing sample. A stable sequence disambiguates equal clock ticks.</summary>
public sealed record CatShareTimingEvent(
    long Sequence,
    DateTimeOffset Timestamp,
    string Stage,
    string Detail,
    bool Slow);

/// <summary>One PC-side lifecycle sample retained for the panel's current connection.</summary>
public sealed record CatShareLifecycleEvent(
    long Sequence, DateTimeOffset Timestamp, string ClientId, string Stage, string Detail);
