namespace FT710Remote.Protocol;

/// <summary>The client's pulse; while Transmitting is set it keeps the lease in the envelope id alive.</summary>
public sealed record HeartbeatMessage(long Sequence, bool Transmitting, DateTimeOffset SentAt);
