/*
 * Validates the requested time and power, switches to CW unless the mode already starts with "CW",
 * sets the transmit power and keys PTT, then polls the power and SWR meters about every 200 ms
 * until the time runs out or a stop condition fires. Each poll reports remaining time, output
 * watts and SWR to the optional progress sink. A one-shot timer releases PTT if the run has not
 * unwound by duration plus two seconds. The finally block tries to unkey before restoring the
 * original mode and power, all inside a CAT session opened from the radio service and disposed on
 * exit.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace FT710Remote.Radio;

/// <summary>
/// Keys a short, supervised tune carrier at a chosen power.
/// </summary>
public sealed class TuneCarrier
{
    private readonly RadioService _radio;

    public static readonly TimeSpan MaximumDuration = TimeSpan.FromSeconds(120);
    public const int MinimumWatts = 5;
    public const int MaximumWatts = 100;
    public const double StopSwrAbove = 3.0;

    internal const int SampleMilliseconds = 200;
    internal static readonly TimeSpan PowerGrace = TimeSpan.FromMilliseconds(1500);
    internal static readonly TimeSpan WatchdogMargin = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Raw power readings at or below this, or missing ones, count as no output.
    /// </summary>
    private const int MinimumPowerRaw = 3;

    public TuneCarrier(RadioService radio)
    {
        _radio = radio;
    }

    /// <summary>Protocol mocks test the algorithm only. Tuning stays off until a
    /// caller explicitly opts into that narrow test path.</summary>
    internal bool AllowMock { get; init; }

    public async Task<TuneCarrierResult> RunAsync(
        TimeSpan duration,
        int watts,
        bool stopOnHighSwr,
        IProgress<TuneCarrierProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Bad input is rejected before the radio is touched; a zero or negative time gets the same
        // message as one above 120 s.
        if (duration <= TimeSpan.Zero || duration > MaximumDuration)
        {
            return new TuneCarrierResult(
                false,
                $"Tune time must be {MaximumDuration.TotalSeconds:0} seconds or less.",
                TimeSpan.Zero);
        }
        if (watts is < MinimumWatts or > MaximumWatts)
        {
            return new TuneCarrierResult(
                false,
                $"Tune power must be {MinimumWatts}-{MaximumWatts} W.",
                TimeSpan.Zero);
        }
        // && binds tighter than ||, so this rejects a disconnected radio, or a mock radio unless
        // AllowMock is set.
        if (!_radio.State.Connected || _radio.State.Mock && !AllowMock)
        {
            return new TuneCarrierResult(false, "Connect the radio first.", TimeSpan.Zero);
        }
        if (_radio.State.Ptt)
        {
            return new TuneCarrierResult(false, "The radio is already transmitting.", TimeSpan.Zero);
        }

        // Mode and power are captured before any change so the finally block can restore them;
        // power falls back to 50 when the control is unknown.
        var originalMode = _radio.State.Mode;
        var makeCarrier =
            originalMode is null ||
            !originalMode.StartsWith("CW", StringComparison.OrdinalIgnoreCase);
        var originalPower = _radio.State.Controls.GetValueOrDefault("tx_power", 50);
        // Stays 0 until PTT is keyed, and the result reports zero elapsed time in that case, for
        // example when the 120 ms delay is cancelled.
        long keyedAt = 0;
        var completed = false;
        string? stopReason = null;
        Timer? watchdog = null;
        using var catSession = _radio.BeginSwrSweepCatSession();

        try
        {
            if (makeCarrier)
            {
                _radio.SetMode("CW");
            }
            _radio.SetControl("tx_power", watts, readBack: false);
            await Task.Delay(120, cancellationToken);

            // The callback covers a crash between keying and the ordered release.
            watchdog = new Timer(
                _ =>
                {
                    try { _radio.SetPtt(false); } catch { /* final release below */ }
                },
                state: null,
                dueTime: duration + WatchdogMargin,
                period: Timeout.InfiniteTimeSpan);

            // The watchdog is armed before keying so a fault just after SetPtt(true) still gets a
            // release; an infinite period makes it fire once.
            _radio.SetPtt(true);
            keyedAt = Stopwatch.GetTimestamp();
            var lastPowerAt = keyedAt;

            while (true)
            {
                var elapsed = Stopwatch.GetElapsedTime(keyedAt);
                if (elapsed >= duration)
                {
                    completed = true;
                    stopReason = "Tune finished.";
                    break;
                }

                // The wait is capped at the time left plus 1 ms, so with 150 ms left it waits 151
                // ms and the next pass ends with completed true instead of overshooting by a whole
                // sample.
                await Task.Delay(
                    TimeSpan.FromMilliseconds(Math.Min(SampleMilliseconds, (duration - elapsed).TotalMilliseconds + 1)),
                    cancellationToken);
                if (!_radio.State.Connected)
                {
                    stopReason = "Tune stopped: the radio disconnected.";
                    break;
                }
                // Catches PTT dropped elsewhere, including by the watchdog callback.
                if (!_radio.State.Ptt)
                {
                    stopReason = "Tune stopped: transmit was released.";
                    break;
                }

                var power = _radio.ReadPowerMeter();
                var swr = _radio.ReadSwrMeter();
                // SWR is only converted when power is valid; otherwise the reported ratio is 1.0.
                var validPower = power is > MinimumPowerRaw;
                var outputWatts = power is { } rawPower
                    ? MeterCalibration.PowerWatts(rawPower)
                    : 0;
                var ratio = validPower && swr is { } rawSwr
                    ? MeterCalibration.SwrRatio(rawSwr)
                    : 1.0;

                if (validPower)
                {
                    // lastPowerAt starts at keying, so output must appear within 1.5 s of keying
                    // and of each valid reading; a last valid reading at 2.0 s stops the tune at
                    // the first sample at or after 3.5 s.
                    lastPowerAt = Stopwatch.GetTimestamp();
                }
                else if (Stopwatch.GetElapsedTime(lastPowerAt) >= PowerGrace)
                {
                    stopReason =
                        "Tune stopped: no power output. Check the radio is not inhibited and the power setting.";
                    break;
                }
                // The SWR stop applies only when the caller opts in and power is valid, and only
                // strictly above 3.0.
                if (stopOnHighSwr && validPower && ratio > StopSwrAbove)
                {
                    stopReason = $"Tune stopped: SWR {ratio:0.0}:1 is above {StopSwrAbove:0}:1. Check the antenna or tuner.";
                    break;
                }
                progress?.Report(new TuneCarrierProgress(
                    duration - Stopwatch.GetElapsedTime(keyedAt),
                    outputWatts,
                    ratio));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves completed false.
            stopReason = "Tune stopped.";
        }
        catch (Exception ex)
        {
            stopReason = "Tune stopped: " + ex.Message;
        }
        finally
        {
            watchdog?.Dispose();
            // PTT off before restoring telemetry or modes. Cancellation must not
            // leave a carrier running merely because no exception reached here.
            try { _radio.SetPtt(false); } catch { /* best effort after fault */ }
            try
            {
                // The mode is restored only when this run changed it.
                if (makeCarrier && originalMode is not null)
                {
                    _radio.SetMode(originalMode);
                }
            }
            catch { /* best effort */ }
            // Power is restored even when the mode was left alone.
            try { _radio.SetControl("tx_power", originalPower, readBack: false); } catch { /* optional */ }
        }

        // Elapsed time is taken after the restore steps, so it includes them.
        return new TuneCarrierResult(
            completed,
            stopReason ?? "Tune finished.",
            keyedAt == 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(keyedAt));
    }
}
