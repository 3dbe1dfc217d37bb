namespace FT710Remote.Protocol;

/// <summary>One scope frame on the wire: its window and its bins as 0..255 levels.</summary>
public sealed record ScopeFrameMessage(long CenterHz, long SpanHz, long? WindowLeftHz, int FirstBin, int LastBin, byte[] Bins);
