/*
 * Holds one command's timing trace for shared CAT access: receipt, broker and radio timestamps,
 * elapsed milliseconds, safe text, timeout and retry data, and its events; nullable fields can
 * stay null.
 */
namespace FT710Remote.Cat;

/// <summary>
/// Record equality compares Events by list reference, not by element contents.
/// </summary>
public sealed record CatShareTimingRecord(
    long CommandId,
    string ClientId,
    string Priority,
    string CommandType,
    string SafeCommandText,
    DateTimeOffset ReceivedAt,
    DateTimeOffset? BrokerSubmittedAt,
    DateTimeOffset? BrokerAcquiredAt,
    int? BrokerQueueDepth,
    DateTimeOffset? RadioWrittenAt,
    string SafeRawCatCommand,
    DateTimeOffset? RadioReplyReceivedAt,
    string SafeRadioReply,
    DateTimeOffset? HamlibResultReturnedAt,
    DateTimeOffset? BrokerReleasedAt,
    string SafeHamlibReply,
    double? TotalElapsedMs,
    double? BrokerWaitMs,
    double? QueueWaitMs,
    double? RadioRoundTripMs,
    double? BrokerHeldMs,
    bool TimedOut,
    int RetryCount,
    IReadOnlyList<CatShareTimingEvent> Events);
