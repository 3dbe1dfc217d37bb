/*
 * Round-trips captured audio through the remote audio path. One second of a 1 kHz tone is
 * Opus-encoded. Each packet is wrapped with `BinaryPacketCodec`, decoded again and pushed by
 * sequence number into an `OpusPlaybackSink`. The sink's queue is then checked for level and
 * pitch. The same chunks are re-encoded at Standard quality to compare the total packet size with
 * Maximum's.
 */
using System.Runtime.InteropServices;
using FT710Remote.Audio;
using FT710Remote.Protocol;
using FT710Remote.Remote;
using NAudio.Wave;

namespace FT710Remote.Tests.Remote;

public sealed class RemoteAudioTests
{
    [Fact]
    public void CapturedAudioIsOpusEncodedAndDecodedIntoThePlaybackQueueAtTheQualityAsked()
    {
        // The codec's stereo float capture: a 1 kHz tone at half scale on the left, one second.
        var format = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);
        // Each chunk is 960 floats, or 480 stereo frames, which is 10 ms at 48 kHz; 100 chunks
        // make one second. Only even indices, the left channel, get the tone. Offsetting by `chunk
        // * 480` keeps the phase continuous across chunks.
        var chunks = Enumerable.Range(0, 100).Select(chunk =>
        {
            var frames = new float[960];
            for (var i = 0; i < frames.Length; i += 2)
                frames[i] = 0.5f * MathF.Sin(2 * MathF.PI * 1000 * (chunk * 480 + i / 2) / 48_000f);
            return new CapturedAudioChunk(MemoryMarshal.AsBytes(frames.AsSpan()).ToArray(), format);
        }).ToArray();
        using var encoder = new OpusStreamEncoder(RemoteAudioQuality.Maximum);
        using var sink = new OpusPlaybackSink(owned: false);
        var packets = new List<byte[]>();
        encoder.PacketReady += opus => packets.Add(BinaryPacketCodec.Encode(
            new BinaryPacket(BinaryChannel.Tx, BinaryPacketKind.Opus, (uint)packets.Count + 1, DateTime.UtcNow.Ticks, opus)));
        Assert.True(sink.StartIfStopped());

        foreach (var chunk in chunks) Assert.True(encoder.TryWrite(chunk));
        // 100 chunks of 10 ms give 50 packets, so one packet is expected per 20 ms.
        Assert.Equal(50, packets.Count);
        foreach (var bytes in packets)
        {
            Assert.True(BinaryPacketCodec.TryDecode(bytes, out var packet));
            sink.Push(packet.Sequence, packet.Payload.Span);
        }

        // What the output reads: past the codec's start, the tone at its level and pitch.
        var raw = new byte[48_000 * sizeof(float)];
        Assert.Equal(raw.Length, sink.Queue.Read(raw, 0, raw.Length));
        // The first 4,800 samples are skipped. The 38,400 that are checked span 0.8 s at 48,000
        // samples per second, so a 1 kHz tone should rise through zero about 800 times.
        var samples = MemoryMarshal.Cast<byte, float>(raw).ToArray()[4_800..43_200];
        Assert.InRange(samples.Max(), 0.4f, 0.6f);
        var crossings = samples.Zip(samples.Skip(1)).Count(p => p.First < 0 && p.Second >= 0);
        Assert.InRange(crossings, 795, 805);

        // The station's audioQuality command: Standard asks a quarter of Maximum's bit rate.
        var maximum = packets.Sum(p => p.Length);
        packets.Clear();
        encoder.Quality = RemoteAudioQualityInfo.Parse("standard");
        foreach (var chunk in chunks) encoder.TryWrite(chunk);
        Assert.Equal(RemoteAudioQuality.Standard, encoder.Quality);
        // Packet sizes include the binary packet header on each payload. The check allows from a
        // quarter up to a half of Maximum's total.
        Assert.InRange(packets.Sum(p => p.Length), maximum / 4, maximum / 2);
    }
}
