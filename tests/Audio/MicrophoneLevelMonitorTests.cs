/*
 * Checks how the microphone level monitor measures. With raw captured bytes, the level is the peak
 * across both channels. When the test reuses the TX path's running capture, it polls delegates for
 * the level, the callback count and the running state.
 */
using FT710Remote.Audio;
using NAudio.Wave;

namespace FT710Remote.Tests.Audio;

public class MicrophoneLevelMonitorTests
{
    [Fact]
    public void TheLevelIsThePeakOfTheCapturedSamples()
    {
        using var monitor = new MicrophoneLevelMonitor();
        // 16-bit stereo: quiet left channel, a half-scale peak on the right.
        short[] samples = [1_000, -16_384, -1_000, 8_000];
        var bytes = samples.SelectMany(BitConverter.GetBytes).ToArray();

        // The right channel's -16384 over full scale 32768 gives 0.5. The left channel's 1000 and
        // -1000 stay below that.
        monitor.Accept(bytes, bytes.Length, new WaveFormat(48_000, 16, 2));

        Assert.Equal(0.5f, monitor.Level, 3);
    }

    [Fact]
    public void TheTestReadsTheRunningTxCaptureOfTheSameMicrophone()
    {
        var microphone = new AudioEndpointInfo("{yeti}", "Microphone (Yeti)");
        // Plan opens a separate shared capture when TX runs on another endpoint. It refuses an
        // endpoint marked IsFt710, and reuses the TX capture only when the endpoint ids match.
        Assert.Equal(MicrophoneTestCaptureKind.SeparateSharedCapture, MicrophoneLevelMonitor.Plan(microphone, true, "{other}").Kind);
        Assert.Equal(MicrophoneTestCaptureKind.Unavailable, MicrophoneLevelMonitor.Plan(microphone with { IsFt710 = true }, false, null).Kind);
        var plan = MicrophoneLevelMonitor.Plan(microphone, true, "{yeti}");
        Assert.Equal(MicrophoneTestCaptureKind.ExistingTxCapture, plan.Kind);

        long callbacks = 10;
        var running = true;
        using var monitor = new MicrophoneLevelMonitor();
        monitor.StartFromExistingCapture(plan.EndpointId!, () => 0.5f, () => callbacks, () => running);
        // Status is worked out on each read. With the callback count unchanged since the start, it
        // still says it is listening. Once the count moves, 0.5 shows as 20·log10(0.5) ≈ -6 dBFS.
        // Once running is false, it reports the stop.
        Assert.Equal("Listening to the microphone…", monitor.Status);
        callbacks++;
        Assert.Equal("Microphone level -6 dBFS", monitor.Status);
        running = false;
        Assert.Equal("The TX microphone capture has stopped.", monitor.Status);
        monitor.Stop();
        Assert.False(monitor.IsRunning);
    }
}
