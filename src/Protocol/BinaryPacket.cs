namespace FT710Remote.Protocol;

/// <summary>One media packet: its stream, what it holds, its number in the stream, when it was made (UTC ticks) and its bytes.</summary>
public sealed record BinaryPacket(BinaryChannel Channel, BinaryPacketKind Kind, uint Sequence, long TimestampTicks,
    ReadOnlyMemory<byte> Payload);
