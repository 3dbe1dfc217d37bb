/*
 * Checks that the scope feed reaches subscribers and follows the link and transmit state. A
 * `RadioService` is built over a mock transport and a `SimulatedScopeReader` that ticks every 10
 * ms. The test subscribes to `ScopeFrame` before connecting, then keys and unkeys transmit. It
 * then unplugs and replugs the reader and finally disconnects, checking `ScopeHealth.Running` at
 * each stage. The steps share one service and one reader, so their order matters.
 */
using System.Collections.Concurrent;
using FT710Remote.Cat;
using FT710Remote.Radio;
using FT710Remote.Scope;
using FT710Remote.Stubs.Scope;

namespace FT710Remote.Tests.Radio;

public class RadioScopeTests
{
    [Fact]
    public void ScopeFramesReachTheConsoleInReceiveAndStopWhileTransmitting()
    {
        var reader = new SimulatedScopeReader(14_195_000, 100_000, 14_200_000, TimeSpan.FromMilliseconds(10));
        // The fifth argument hands the service this test's reader, so the test can later flip
        // `Plugged` on the same instance the service polls.
        var radio = new RadioService((_, _) => new MockTransport(), null, null, () => [], () => reader, () => true);
        var frames = new ConcurrentQueue<ScopeFrameData>();
        radio.ScopeFrame += frames.Enqueue;

        Assert.True(radio.Connect("COM7").Connected);

        Assert.True(SpinWait.SpinUntil(() => frames.Count > 3, 5000), "no scope frames in receive");
        Assert.True(radio.ScopeHealth.Running);
        // The expected 14,145,000 is the reader's first value, 14,195,000, less half of its
        // second, 100,000.
        Assert.Equal(14_145_000, frames.First().WindowLeftHz);

        radio.SetPtt(true);
        // The first 100 ms lets frames already under way arrive, so that only frames made during
        // transmit could change the count taken next.
        Thread.Sleep(100);
        var before = frames.Count;
        Thread.Sleep(300);
        Assert.Equal(before, frames.Count);

        radio.SetPtt(false);
        Assert.True(SpinWait.SpinUntil(() => frames.Count > before, 5000), "frames did not come back after transmit");

        // An unplugged reader is found stopped, and a manual restart brings it back once it is there.
        reader.Plugged = false;
        Assert.True(SpinWait.SpinUntil(() => !radio.ScopeHealth.Running, 5000));
        reader.Plugged = true;
        // `Plugged` is set back before `RestartScope` is called; the test expects `true` only once
        // the reader is present again.
        Assert.True(radio.RestartScope());
        Assert.True(SpinWait.SpinUntil(() => radio.ScopeHealth.Running, 5000));
        radio.Disconnect();
        Assert.False(radio.ScopeHealth.Running);
    }
}
