namespace FT710Remote.Cat;

/// <summary>One finished CAT round trip as the broker saw it, with its timing.</summary>
public sealed class CatTransaction
{
    public CatTransaction(
        DateTimeOffset completedAt,
        string clientId,
        string command,
        string? response,
        bool expectedReply,
        TimeSpan duration,
        Exception? error,
        DateTimeOffset? submittedAt,
        DateTimeOffset? physicalStartedAt,
        TimeSpan queueDuration,
        long? timingContextId = null,
        CatTimingStamp submittedStamp = default,
        CatTimingStamp serialWriteStamp = default,
        CatTimingStamp replyStamp = default,
        int queueDepthAtSubmit = 0,
        CatCommandPriority priority = CatCommandPriority.Background,
        CatTimingStamp acquiredStamp = default,
        CatTimingStamp transactionCompletedStamp = default)
    {
        CompletedAt = completedAt;
        ClientId = clientId;
        Command = command;
        Response = response;
        ExpectedReply = expectedReply;
        Duration = duration;
        Error = error;
        SubmittedAt = submittedAt;
        PhysicalStartedAt = physicalStartedAt;
        QueueDuration = queueDuration;
        CorrelationId = timingContextId;
        SubmittedStamp = submittedStamp;
        PhysicalWriteStamp = serialWriteStamp;
        CompletedStamp = replyStamp;
        QueueDepthAtSubmit = queueDepthAtSubmit;
        Priority = priority;
        GateAcquiredStamp = acquiredStamp;
        GateReleasedStamp = transactionCompletedStamp;
    }

    public DateTimeOffset CompletedAt { get; }
    public string ClientId { get; }
    public string Command { get; }
    public string? Response { get; }
    public bool ExpectedReply { get; }
    public TimeSpan Duration { get; }
    public Exception? Error { get; }
    /// <summary>Null when the command never queued at the broker.</summary>
    public DateTimeOffset? SubmittedAt { get; }
    public DateTimeOffset? PhysicalStartedAt { get; }
    public TimeSpan QueueDuration { get; }
    /// <summary>The CAT command id of the timing context the transaction ran under.</summary>
    public long? CorrelationId { get; }
    public CatTimingStamp SubmittedStamp { get; }
    public CatTimingStamp PhysicalWriteStamp { get; }
    public CatTimingStamp CompletedStamp { get; }
    public int QueueDepthAtSubmit { get; }
    public CatCommandPriority Priority { get; }
    public CatTimingStamp GateAcquiredStamp { get; }
    public CatTimingStamp GateReleasedStamp { get; }
}
