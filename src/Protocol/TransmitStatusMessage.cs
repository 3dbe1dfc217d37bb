namespace FT710Remote.Protocol;

/// <summary>The station's word on a transmit turn: granted or not, keyed or not, and why it ended.</summary>
public sealed record TransmitStatusMessage(long LeaseId, bool Granted, bool Transmitting, string? Reason);
