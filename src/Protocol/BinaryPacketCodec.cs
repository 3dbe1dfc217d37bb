using System.Buffers.Binary;

namespace FT710Remote.Protocol;

/// <summary>
/// The media sockets' frames (little-endian): version 1 (1 byte), channel (1), kind (1),
/// zero (1), sequence (uint32), timestamp in UTC ticks (int64), then the payload.
/// </summary>
public static class BinaryPacketCodec
{
    private const byte Version = 1;
    internal const int HeaderLength = 16;

    public static byte[] Encode(BinaryPacket packet)
    {
        var bytes = new byte[HeaderLength + packet.Payload.Length];
        bytes[0] = Version;
        bytes[1] = (byte)packet.Channel;
        bytes[2] = (byte)packet.Kind;
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), packet.Sequence);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(8), packet.TimestampTicks);
        packet.Payload.Span.CopyTo(bytes.AsSpan(HeaderLength));
        return bytes;
    }

    /// <summary>False for a frame too short or of another version. The payload is a slice of <paramref name="bytes"/>.</summary>
    public static bool TryDecode(ReadOnlyMemory<byte> bytes, out BinaryPacket packet)
    {
        packet = null!;
        var span = bytes.Span;
        if (span.Length < HeaderLength || span[0] != Version) return false;
        packet = new BinaryPacket((BinaryChannel)span[1], (BinaryPacketKind)span[2],
            BinaryPrimitives.ReadUInt32LittleEndian(span[4..]), BinaryPrimitives.ReadInt64LittleEndian(span[8..]),
            bytes[HeaderLength..]);
        return true;
    }
}
