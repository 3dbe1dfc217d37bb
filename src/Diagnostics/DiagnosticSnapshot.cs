/*
 * Immutable records gather the radio, audio, scope, remote, display and CAT-sharing diagnostic
 * state, the settings and the log file references into one snapshot. The snapshot starts with a
 * shared inactive CAT-sharing section, so callers set CatShare only when sharing is running.
 */
using System;
using System.Collections.Generic;

namespace FT710Remote.Diagnostics;

/// <summary>
/// MaximumBytes is 262,144 (256 × 1024) unless the caller gives a value.
/// </summary>
public sealed record DiagnosticLogSource(string Name, string Path, int MaximumBytes = 256 * 1024);

public sealed record CatShareDiagnosticState(
    int HamlibPort,
    string HamlibState,
    int RawCatPort,
    string RawCatState,
    int HamlibConnectedClients,
    int RawCatConnectedClients,
    int CatBaud,
    string ActiveComPort,
    int BrokerQueueDepth,
    double OldestQueuedCommandAgeMs,
    long CoalescedPollCount,
    int? ReconnectCount,
    long TimeoutCount,
    long RetryCount,
    IReadOnlyList<FT710Remote.Cat.CatShareTimingRecord> Transactions,
    IReadOnlyList<FT710Remote.Cat.CatShareTimingRecord> StartupTransactions,
    IReadOnlyList<FT710Remote.Cat.CatShareLifecycleEvent> LifecycleEvents,
    IReadOnlyList<FT710Remote.Cat.CatShareLifecycleEvent> StartupLifecycleEvents)
{
    /// <summary>
    /// This placeholder has zero ports and counts, a null ReconnectCount and empty lists.
    /// </summary>
    public static CatShareDiagnosticState Inactive { get; } = new(
        0, "Inactive", 0, "Inactive", 0, 0, 0, "Unavailable",
        0, 0, 0, null, 0, 0, Array.Empty<FT710Remote.Cat.CatShareTimingRecord>(), Array.Empty<FT710Remote.Cat.CatShareTimingRecord>(), Array.Empty<FT710Remote.Cat.CatShareLifecycleEvent>(), Array.Empty<FT710Remote.Cat.CatShareLifecycleEvent>());
}

public sealed record DiagnosticSnapshot(
    RadioDiagnosticState Radio,
    AudioDiagnosticState Audio,
    ScopeDiagnosticState Scope,
    RemoteDiagnosticState Remote,
    IReadOnlyDictionary<string, object> Settings,
    IReadOnlyList<DiagnosticLogSource> Logs)
{
    /// <summary>
    /// Every snapshot created without a CatShare initializer refers to this same Inactive instance.
    /// </summary>
    public CatShareDiagnosticState CatShare { get; init; } = CatShareDiagnosticState.Inactive;
    /// <summary>
    /// Display has no initializer, so it keeps its type's default value unless it is set.
    /// </summary>
    public DisplayDiagnosticState Display { get; init; }
}
