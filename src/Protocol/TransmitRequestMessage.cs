namespace FT710Remote.Protocol;

/// <summary>The client asks for a transmit turn: PTT, or an antenna tuner run when Tune is set.</summary>
public sealed record TransmitRequestMessage(long LeaseId, bool Tune);
