using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FT710Remote.Radio;

/// <summary>
/// Steps a low-power CW carrier across a range and reads the SWR meter at each frequency.
/// </summary>
public sealed class SwrSweep
{
    private readonly RadioService _radio;

    /// <summary>Per-point cost of a ContinuousTx sweep, where the carrier stays up while the VFO
    /// moves, so a short settle is enough.</summary>
    public static SwrSweepTiming ContinuousTiming { get; } = new(150, 3, 80);

    /// <summary>Per-point cost of a KeyPerPoint sweep; the settle covers the carrier building up
    /// after each key-down.</summary>
    internal static readonly SwrSweepTiming KeyPerPointTiming = new(250, 3, 80);

    /// <summary>Continuous transmit is broken for PauseMilliseconds after this long keyed.</summary>
    internal static readonly TimeSpan ContinuousKeyLimit = TimeSpan.FromSeconds(25);
    internal const int PauseMilliseconds = 500;
    private const int KeyUpMilliseconds = 100;
    internal static readonly TimeSpan WatchdogMargin = TimeSpan.FromSeconds(2);
    private const int MinimumPowerRaw = 3;
    private const double TwoToOne = 2.0;

    public SwrSweep(RadioService radio)
    {
        _radio = radio;
    }

    /// <summary>
    /// Sweeps startHz to stopHz in stepHz steps at the given power, reporting each plotted point.
    /// Steps that produce no power (the radio refuses to key there) are skipped. Mode, power, ATU
    /// and frequency are restored afterwards; timing overrides the method's own figures.
    /// </summary>
    public async Task<SwrSweepResult> RunAsync(
        string band,
        long startHz,
        long stopHz,
        long stepHz,
        int watts,
        IProgress<SwrPoint>? progress,
        CancellationToken cancellationToken,
        SwrSweepMethod method = SwrSweepMethod.KeyPerPoint,
        SwrSweepTiming? timing = null)
    {
        var points = new List<SwrPoint>();
        if (!_radio.State.Connected)
        {
            return Result(points, "Connect the radio first.");
        }
        // As with the tune carrier, the final release must only end a transmission this sweep
        // started.
        if (_radio.State.Ptt)
        {
            return Result(points, "The radio is already transmitting.");
        }

        var continuous = method == SwrSweepMethod.ContinuousTx;
        timing ??= continuous ? ContinuousTiming : KeyPerPointTiming;
        var pointTime = TimeSpan.FromMilliseconds(
            timing.SettleMilliseconds + timing.Samples * timing.SampleIntervalMilliseconds);
        var vfo = _radio.State.ActiveVfo;
        var originalHz = vfo == 'b' ? _radio.State.VfoB : _radio.State.VfoA;
        var originalMode = _radio.State.Mode;
        var makeCarrier =
            originalMode is null ||
            !originalMode.StartsWith("CW", StringComparison.OrdinalIgnoreCase);
        var originalPower = _radio.State.Controls.GetValueOrDefault("tx_power", 50);
        // Any tuner state but off (in line, or tuning) is bypassed, so the meter sees the antenna
        // itself; it is put back in line afterwards.
        var tunerWasOn = _radio.State.Tuner.GetValueOrDefault() != 0;
        string? error = null;
        Timer? watchdog = null;
        using var catSession = _radio.BeginSwrSweepCatSession();

        try
        {
            if (makeCarrier)
            {
                _radio.SetMode("CW");
            }
            _radio.SetControl("tx_power", watts, readBack: false);
            if (tunerWasOn)
            {
                _radio.SetTuner(false);
            }
            await Task.Delay(120, cancellationToken);

            // Re-armed at every point, so it only fires when a point overruns its time, for
            // example when the sweep stalls between keying and the ordered release.
            watchdog = new Timer(
                _ =>
                {
                    try { _radio.SetPtt(false); } catch { /* final release below */ }
                },
                state: null,
                dueTime: Timeout.InfiniteTimeSpan,
                period: Timeout.InfiniteTimeSpan);

            var keyed = false;
            long keyedAt = 0;
            for (var hz = startHz; hz <= stopHz; hz += stepHz)
            {
                watchdog.Change(pointTime + WatchdogMargin, Timeout.InfiniteTimeSpan);
                // KeyPerPoint retunes with the carrier off; ContinuousTx retunes under it.
                _radio.SetFrequency(vfo, hz);
                if (!keyed)
                {
                    _radio.SetPtt(true);
                    keyed = true;
                    keyedAt = Stopwatch.GetTimestamp();
                }
                await Task.Delay(timing.SettleMilliseconds, cancellationToken);
                var swr = await ReadSwrAsync(timing, cancellationToken);
                if (!_radio.State.Connected)
                {
                    error = "Sweep stopped: the radio disconnected.";
                    break;
                }
                if (!_radio.State.Ptt)
                {
                    error = "Sweep stopped: transmit was released.";
                    break;
                }
                if (swr is { } ratio)
                {
                    var point = new SwrPoint(hz, ratio);
                    points.Add(point);
                    progress?.Report(point);
                }

                if (!continuous)
                {
                    _radio.SetPtt(false);
                    keyed = false;
                    await Task.Delay(KeyUpMilliseconds, cancellationToken);
                }
                else if (Stopwatch.GetElapsedTime(keyedAt) >= ContinuousKeyLimit)
                {
                    // A short break every ContinuousKeyLimit keeps the carrier from running for
                    // the whole sweep; the next point keys again.
                    _radio.SetPtt(false);
                    keyed = false;
                    await Task.Delay(PauseMilliseconds, cancellationToken);
                }
            }
            if (error is null && points.Count == 0)
            {
                error = $"No power output across {band}. Check the radio is not inhibited and the power setting.";
            }
        }
        catch (OperationCanceledException)
        {
            error = "Sweep stopped.";
        }
        catch (Exception ex)
        {
            error = "Sweep stopped: " + ex.Message;
        }
        finally
        {
            watchdog?.Dispose();
            // PTT off before anything is restored.
            try { _radio.SetPtt(false); } catch { /* best effort after fault */ }
            try
            {
                if (originalHz is { } hz)
                {
                    _radio.SetFrequency(vfo, hz);
                }
            }
            catch { /* best effort */ }
            try
            {
                if (makeCarrier && originalMode is not null)
                {
                    _radio.SetMode(originalMode);
                }
            }
            catch { /* best effort */ }
            try { _radio.SetControl("tx_power", originalPower, readBack: false); } catch { /* optional */ }
            try
            {
                if (tunerWasOn)
                {
                    _radio.SetTuner(true);
                }
            }
            catch { /* optional */ }
        }

        return Result(points, error);
    }

    /// <summary>
    /// Averages the SWR over the readings that show power; null when none does, so the step is
    /// skipped rather than plotted.
    /// </summary>
    private async Task<double?> ReadSwrAsync(SwrSweepTiming timing, CancellationToken cancellationToken)
    {
        var total = 0.0;
        var count = 0;
        for (var i = 0; i < timing.Samples; i++)
        {
            await Task.Delay(timing.SampleIntervalMilliseconds, cancellationToken);
            var power = _radio.ReadPowerMeter();
            var swr = _radio.ReadSwrMeter();
            if (power is > MinimumPowerRaw && swr is { } rawSwr)
            {
                total += MeterCalibration.SwrRatio(rawSwr);
                count++;
            }
        }
        return count == 0 ? null : total / count;
    }

    /// <summary>
    /// Best is the lowest reading. The 2:1 range is the run of consecutive plotted points below
    /// 2:1 that holds it, from its first to its last frequency; none when even the best is 2:1 or
    /// more.
    /// </summary>
    private static SwrSweepResult Result(List<SwrPoint> points, string? error)
    {
        var best = points.MinBy(p => p.Swr);
        (long, long)? range = null;
        if (best is { Swr: < TwoToOne })
        {
            var low = points.IndexOf(best);
            var high = low;
            while (low > 0 && points[low - 1].Swr < TwoToOne) low--;
            while (high < points.Count - 1 && points[high + 1].Swr < TwoToOne) high++;
            range = (points[low].Hz, points[high].Hz);
        }
        return new SwrSweepResult(points, best, range, error);
    }
}
