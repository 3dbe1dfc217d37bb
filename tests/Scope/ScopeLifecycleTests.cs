/*
 * Checks the scope's lifecycle, receive gate and frame decoder. ScopeLifecycle pulls frames from a
 * simulated reader and raises them on FrameReady, reporting its state through Health and
 * StatusChanged. It must recover from an unplugged reader, either through RestartManual or through
 * its watchdog's automatic restarts. ScopeReceiveGate drops frames while transmitting and for a
 * hold-off afterwards. ScopeFrameDecoder reads a raw buffer's header and scales its bins.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using FT710Remote.Scope;
using FT710Remote.Stubs.Scope;

namespace FT710Remote.Tests.Scope;

public sealed class ScopeLifecycleTests
{
    /// <summary>
    /// Upper bound on every wait for a frame or a state change.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    private static SimulatedScopeReader Reader() =>
        new(14_074_000, 100_000, 14_074_000, TimeSpan.FromMilliseconds(10));

    /// <summary>
    /// Only the reader and the allowed number of automatic restarts vary between tests; the other
    /// arguments stay fixed.
    /// </summary>
    private static ScopeLifecycle Lifecycle(IScopeReader reader, int maxAutoRestarts) =>
        new(() => reader, null, TimeSpan.FromMilliseconds(50), maxAutoRestarts, null, () => false);

    private static ScopeFrameData NextFrame(ScopeLifecycle lifecycle)
    {
        // The collection is subscribed after Start, so only frames raised from here on are
        // counted, and the first one is returned.
        var frames = new BlockingCollection<ScopeFrameData>();
        lifecycle.FrameReady += frames.Add;
        Assert.True(frames.TryTake(out var frame, Wait));
        return frame;
    }

    [Fact]
    public void FramesFromTheReaderComeOutOfFrameReady()
    {
        using var lifecycle = Lifecycle(Reader(), 3);
        lifecycle.Start();
        var frame = NextFrame(lifecycle);

        // The window's left edge is the centre minus half the span: 14 074 000 − 50 000 = 14 024
        // 000.
        Assert.Equal(14_024_000, frame.WindowLeftHz);
        Assert.Equal(ScopeSignalProcessor.BinCount, frame.Bins.Length);
        // The carrier sits mid-window, well above the noise floor.
        Assert.True(frame.Bins[424] > 0.7f && frame.Bins[100] < 0.3f);
        // Health deconstructs as running, status text and frame count.
        var (running, status, frames) = lifecycle.Health;
        Assert.True(running);
        Assert.Equal("streaming", status);
        Assert.True(frames > 0);
    }

    [Fact]
    public void ReceiveGateDropsFramesDuringAndJustAfterTransmit()
    {
        var gate = new ScopeReceiveGate();
        var frame = new ScopeFrameData(14_074_000, 100_000, null, 0, 849, new float[850], false);
        var t = DateTime.UtcNow.Ticks;
        Assert.True(gate.Accept(in frame, false, t));
        // A frame is refused while PTT is down.
        Assert.False(gate.Accept(in frame, true, t + 1));
        // It is still refused 100 ms after PTT is released, and accepted again by 400 ms.
        Assert.False(gate.Accept(in frame, false, t + TimeSpan.TicksPerMillisecond * 100));
        Assert.True(gate.Accept(in frame, false, t + TimeSpan.TicksPerMillisecond * 400));
        // A frame the radio flags as transmit is dropped even with PTT up.
        Assert.False(gate.Accept(frame with { TransmitFlag = true }, false, t + TimeSpan.TicksPerSecond));
    }

    [Fact]
    public void RestartManualRestartsAStoppedReader()
    {
        var reader = Reader();
        // Zero automatic restarts are allowed here, so once the reader stops, only RestartManual
        // brings it back.
        using var lifecycle = Lifecycle(reader, 0);
        lifecycle.Start();
        NextFrame(lifecycle);

        reader.Plugged = false;
        // Health.Item1 is the running flag; unplugging must clear it.
        Assert.True(SpinWait.SpinUntil(() => !lifecycle.Health.Item1, Wait));
        reader.Plugged = true;
        Assert.True(lifecycle.RestartManual());
        NextFrame(lifecycle);
        Assert.True(lifecycle.Health.Item1);
    }

    [Fact]
    public void AFailedStartIsReportedAndRetried()
    {
        var reader = Reader();
        reader.Plugged = false;
        var statuses = new ConcurrentQueue<string>();
        using var lifecycle = Lifecycle(reader, 3);
        lifecycle.StatusChanged += statuses.Enqueue;
        lifecycle.Start();

        // The failed start shows at once: not running, the reader's error text, and no frames.
        Assert.Equal((false, "simulated scope unplugged", 0L), lifecycle.Health);
        // StatusChanged has raised that error exactly once.
        Assert.Equal(["simulated scope unplugged"], statuses);
        // The watchdog's automatic restart picks the reader up once it can start.
        reader.Plugged = true;
        NextFrame(lifecycle);
        Assert.True(SpinWait.SpinUntil(() => lifecycle.Health.Item2 == "streaming", Wait));
    }

    [Fact]
    public void DecoderReadsTheHeaderAndScalesBins()
    {
        var buf = new byte[4096];
        // The test builds the header by hand: centre at byte 0 and span at byte 4 (both 32-bit
        // little-endian), first and last bin at bytes 12 and 14 (16-bit), and the transmit flag at
        // byte 16.
        BinaryPrimitives.WriteUInt32LittleEndian(buf, 7_100_000);
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(4), 50_000);
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(12), 5);
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(14), 840);
        buf[16] = 1;
        // Bin bytes start at offset 32, one byte per bin, through bin 849.
        buf[32] = 255;
        buf[32 + 849] = 51;

        var frame = ScopeFrameDecoder.Decode(buf);

        // The window left edge comes back null because this header layout carries none.
        Assert.Equal((7_100_000L, 50_000L, (long?)null, 5, 840, true),
            (frame.CenterHz, frame.SpanHz, frame.WindowLeftHz, frame.FirstBin, frame.LastBin, frame.TransmitFlag));
        Assert.Equal(1f, frame.Bins[0]);
        // Bins are the raw bytes divided by 255, so 255 gives 1.0 and 51 gives 0.2.
        Assert.Equal(0.2f, frame.Bins[849]);
    }
}
