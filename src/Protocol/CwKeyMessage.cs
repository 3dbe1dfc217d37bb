namespace FT710Remote.Protocol;

/// <summary>
/// One straight-key or paddle event from the client: the burst it belongs to, its place in the
/// burst, its time from the burst's start, key down or up, whether it only refreshes the key, and
/// the delay the station holds events back by.
/// </summary>
public sealed record CwKeyMessage(long Burst, int Sequence, double AtMs, bool Down, bool Keepalive, int DelayMs);
