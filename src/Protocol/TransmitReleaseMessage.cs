namespace FT710Remote.Protocol;

/// <summary>The client gives its transmit turn back.</summary>
public sealed record TransmitReleaseMessage(long LeaseId, string? Reason);
