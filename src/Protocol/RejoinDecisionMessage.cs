namespace FT710Remote.Protocol;

/// <summary>The station's answer to a rejoin request.</summary>
public sealed record RejoinDecisionMessage(string RequestId, bool Accepted, string? Reason);
