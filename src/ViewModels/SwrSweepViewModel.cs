/*
 * Backs a panel that sweeps a frequency range while transmitting and collects an SWR reading at
 * each step. The band picker and the two MHz text fields share the _startHz/_stopHz pair. Choosing
 * a preset overwrites both edges. SetEdge checks a typed edge against the 1–75 MHz limits, the
 * other edge and the point cap, and moves the selection to the last band once the edges stop
 * matching the preset. StartAsync repeats its own checks, asks for consent, then passes range,
 * step and power to SwrSweep.RunAsync and appends each reported point to Points, while Abort
 * cancels that run through the shared token source.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FT710Remote.Radio;

namespace FT710Remote.ViewModels;

/// <summary>
/// transmit power offered for a sweep.
/// </summary>
public sealed record SweepPower(int Watts)
{
    /// <summary>
    /// Gives the text shown for each choice, e.g. 10 → "10 W".
    /// </summary>
    public override string ToString() => $"{Watts} W";
}

/// <summary>view model for the SW Sweep panel.</summary>
public sealed class SwrSweepViewModel : INotifyPropertyChanged
{
    private readonly RadioService _radio;
    private readonly Func<bool> _remoteInUse;
    private readonly SwrSweep _sweep;
    /// <summary>
    /// Created for each run in StartAsync and disposed and set to null in its finally block, so
    /// outside a run it is null and Abort only changes the status.
    /// </summary>
    private CancellationTokenSource _cancellation;
    private SweepBand _selectedBand;
    private long _startHz;
    private long _stopHz;
    /// <summary>
    /// StepOptions[2] is the 5 kHz step and PowerOptions[1] is 10 W, the defaults before the user
    /// picks anything.
    /// </summary>
    private SweepStep _step = StepOptions[2];
    private SweepPower _power = PowerOptions[1];
    private bool _running;
    private string _status = "Ready. The sweep transmits a low-power carrier.";

    public SwrSweepViewModel(RadioService radio, Func<bool> remoteInUse)
    {
        _radio = radio;
        _remoteInUse = remoteInUse;
        _sweep = new SwrSweep(radio);

        // Goes through the setter, so the edges start at the 20 m preset, 14.000–14.350 MHz; First
        // throws if no band has that name.
        SelectedBand = Bands.First(b => b.Name == "20 m");

        // Start is enabled only while no run is in progress; IsRunning's setter prompts WPF to
        // re-query both commands.
        StartCommand = new RelayCommand(async _ => await StartAsync(),
                                        _ => !IsRunning);
        AbortCommand = new RelayCommand(_ => Abort(), _ => IsRunning);
    }

    public ObservableCollection<SwrPoint> Points { get; } = new();

    public ICommand StartCommand { get; }
    public ICommand AbortCommand { get; }

    // ---- inputs ----

    public SweepBand SelectedBand
    {
        get => _selectedBand;
        set
        {
            // A null selection is ignored and leaves the current edges and selection as they were.
            if (value is null) return;
            _selectedBand = value;
            // picking a band fills the fields; "Custom" leaves them wherever the user cleared them
            if (value.Name != "Custom")
            {
                _startHz = value.StartHz;
                _stopHz = value.StopHz;
            }
            // Every text, readout and warning is derived from the edges, so all of them are
            // refreshed together.
            OnChanged(nameof(SelectedBand));
            OnChanged(nameof(StartHz));
            OnChanged(nameof(StopHz));
            OnChanged(nameof(StartMhzText));
            OnChanged(nameof(StopMhzText));
            OnChanged(nameof(RangeText));
            OnChanged(nameof(RangeWarning));
        }
    }

    public long StartHz => _startHz;
    public long StopHz => _stopHz;

    /// <summary>limits for a typed edge, 1-75 MHz.</summary>
    public const long LowestHz = 1_000_000;
    public const long HighestHz = 75_000_000;

    /// <summary>
    /// start edge, shown as MHz with three decimal places.
    /// </summary>
    public string StartMhzText
    {
        // 14_350_000 / 1e6 formats as "14.350"; invariant culture keeps '.' as the separator,
        // matching the parse in SetEdge.
        get => (_startHz / 1e6).ToString("0.000", CultureInfo.InvariantCulture);
        set => SetEdge(value, isStart: true);
    }

    public string StopMhzText
    {
        get => (_stopHz / 1e6).ToString("0.000", CultureInfo.InvariantCulture);
        set => SetEdge(value, isStart: false);
    }

    private void SetEdge(string text, bool isStart)
    {
        // Float style with invariant culture accepts "14.000" but rejects "14,000", because
        // thousands separators are not allowed.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double mhz))
        {
            Status = "Enter the frequency in MHz, for example 14.000.";
            Revert(isStart);
            return;
        }
        // Rounds to whole hertz, e.g. "14.0705" → 14_070_500.
        long hz = (long)Math.Round(mhz * 1e6);
        // the bounds are enforced, not just documented
        if (hz < LowestHz || hz > HighestHz)
        {
            Status = "The range is 1 to 75 MHz.";
            Revert(isStart);
            return;
        }
        // Only the edited edge takes the new value, and the other edge keeps its current value for
        // the checks below.
        long start = isStart ? hz : _startHz;
        long stop = isStart ? _stopHz : hz;
        if (stop <= start)
        {
            Status = "The stop frequency has to be above the start.";
            Revert(isStart);
            return;
        }
        // Integer division drops a partial last step, e.g. 14.000–14.350 MHz at 5 kHz gives 350000
        // / 5000 + 1 = 71 points.
        long pointCount = (stop - start) / StepHz + 1;
        if (pointCount > MaximumPoints)
        {
            Status = $"That is more than {MaximumPoints} steps. Widen the step size or narrow the range.";
            Revert(isStart);
            return;
        }
        // Every failed check returned before this point, so the edges change only when all checks
        // pass.
        _startHz = start;
        _stopHz = stop;
        // fields changed by hand leave the "Custom" option behind, so the readout stops
        // disagreeing with what is actually typed in
        if (_selectedBand.Name != "Custom"
            && (start != _selectedBand.StartHz || stop != _selectedBand.StopHz))
        {
            // The last entry of Bands is "Custom"; the same position is skipped by RangeWarning's
            // Take, so it must stay last.
            _selectedBand = Bands[^1];
            OnChanged(nameof(SelectedBand));
        }
        OnChanged(nameof(StartHz));
        OnChanged(nameof(StopHz));
        OnChanged(nameof(StartMhzText));
        OnChanged(nameof(StopMhzText));
        OnChanged(nameof(RangeText));
        OnChanged(nameof(RangeWarning));
    }

    /// <summary>
    /// Raising the change makes the binding re-read the getter, which still formats the unchanged
    /// edge.
    /// </summary>
    private void Revert(bool isStart)
    {
        // the field still shows what was typed; put it back to the last good value
        OnChanged(isStart ? nameof(StartMhzText) : nameof(StopMhzText));
    }

    /// <summary>
    /// set when the range pokes outside the amateur allocation, since a typed value
    /// can land anywhere.
    /// </summary>
    public string RangeWarning =>
        Bands.Take(Bands.Length - 1).FirstOrDefault(b => _startHz >= b.StartHz && _stopHz <= b.StopHz) is not null
            ? ""
            : "This range goes outside the amateur bands. Transmitting there is not permitted under most licences, and the radio will normally refuse to key - those steps produce no power and are skipped rather than plotted. Band plans differ by region, so check yours.";

    public SweepStep Step
    {
        get => _step;
        // The step changes the point count, so the readout is refreshed, but the point cap is not
        // checked here; StartAsync checks it again before a run.
        set { if (value is null) return; _step = value; OnChanged(nameof(Step)); OnChanged(nameof(RangeText)); }
    }

    private long StepHz => _step.Hz;

    public SweepPower Power
    {
        get => _power;
        set { if (value is null) return; _power = value; OnChanged(nameof(Power)); }
    }

    public bool IsRunning
    {
        get => _running;
        private set
        {
            _running = value;
            OnChanged(nameof(IsRunning));
            // Makes WPF call CanExecute again, so Start and Abort swap their enabled states as a
            // run begins and ends.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public string Status
    {
        get => _status;
        private set { _status = value; OnChanged(nameof(Status)); }
    }

    /// <summary>how much the range covers, so you know what you are about to key up.</summary>
    public string RangeText
    {
        get
        {
            // With the 20 m edges and a 5 kHz step this reads 71 points, the same count SetEdge
            // and StartAsync compute.
            long hz = StopHz - StartHz;
            long points = hz / _step.Hz + 1;
            return $"{StartHz / 1e6:0.000}–{StopHz / 1e6:0.000} MHz   ·   {points} points   ·   about {EstimatedSeconds()} s";
        }
    }

    /// <summary>
    /// rough time for the current range, including the pause between transmissions.
    /// Shown in the range readout.
    /// </summary>
    private long EstimatedSeconds()
    {
        long points = (StopHz - StartHz) / StepHz + 1;
        var cost = SwrSweep.ContinuousTiming;
        // read the real timing figures so a tuning change shows up here too
        long perPoint = cost.SettleMilliseconds + cost.Samples * cost.SampleIntervalMilliseconds;
        // Points fall into blocks of 25000 / perPoint, and each block boundary adds 500 ms; e.g.
        // if perPoint were 250, blocks hold 100 points, so 71 points add no pause and 71 × 250 =
        // 17750 ms gives 17 s.
        long hops = Math.Max(0, (points - 1) / (25000 / perPoint));
        // Integer division rounds down, and the result is never shown below 1 s.
        return Math.Max(1, (points * perPoint + hops * 500) / 1000);
    }

    // ---- actions ----

    private async Task StartAsync()
    {
        if (IsRunning) return;
        // Re-checked here because a step change after typing the edges can push the count past the
        // cap.
        if ((StopHz - StartHz) / StepHz + 1 > MaximumPoints)
        {
            Status = $"That is more than {MaximumPoints} steps. Widen the step size or narrow the range.";
            return;
        }
        // A connection flagged Mock is refused as well as a disconnected radio.
        if (!_radio.State.Connected || _radio.State.Mock)
        {
            Status = "Connect the radio first.";
            return;
        }
        if (_remoteInUse())
        {
            Status = "A remote operator is connected. Disconnect them before sweeping.";
            return;
        }
        // this keys the radio, so it gets asked about
        var consent = MessageBox.Show(
            $"This will TRANSMIT a low-power carrier across {SelectedBand.Name} " +
            $"({StartHz / 1e6:0.000}–{StopHz / 1e6:0.000} MHz).\n\n" +
            (RangeWarning.Length == 0 ? "" : RangeWarning + "\n\n") +
            "Make sure a suitable antenna or dummy load is connected.\n\n" +
            $"The radio will switch to CW at {Power.Watts} W with the ATU bypassed, and be restored afterwards.\n\n" +
            "Start the sweep?",
            "SWR sweep — this transmits",
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        // No is the default button, so anything other than an explicit Yes returns without
        // touching the radio or the old plot.
        if (consent != MessageBoxResult.Yes) return;

        // The previous plot is cleared only once the user has agreed to a new run.
        Points.Clear();
        IsRunning = true;
        Status = "Sweeping…";
        _cancellation = new CancellationTokenSource();
        // Progress captures the UI thread's synchronization context here, so Points, bound to the
        // view, is changed on that thread.
        var progress = new Progress<SwrPoint>(point =>
        {
            Points.Add(point);
            Status = $"{point.Hz / 1e6:0.000} MHz   SWR {point.Swr:0.00}:1";
            OnChanged(nameof(Points));
        });
        try
        {
            Status = Describe(await _sweep.RunAsync(
                SelectedBand.Name, StartHz, StopHz, StepHz, Power.Watts, progress, _cancellation.Token,
                SwrSweepMethod.ContinuousTx, null));
        }
        finally
        {
            // Runs even if RunAsync throws, so the commands re-enable and the token source is
            // released.
            IsRunning = false;
            _cancellation?.Dispose();
            _cancellation = null;
        }
    }

    private static string Describe(SwrSweepResult result)
    {
        // With no points, the sweep's error text is shown if there is one, otherwise "No
        // readings.".
        if (result.Points.Count == 0) return result.Error ?? "No readings.";
        string best = result.Best is { } b ? $"Best {b.Swr:0.00}:1 at {b.Hz / 1e6:0.000} MHz" : "";
        string range = result.TwoToOneRange is { } r
            ? $"   ·   measured <2:1 from {r.Item1 / 1e6:0.000} to {r.Item2 / 1e6:0.000} MHz"
            : "   ·   no measured <2:1 range";
        // When the run ended with an error, the best reading still shows but the 2:1 range part is
        // dropped.
        return result.Error is null ? best + range : $"{result.Error}   {best}";
    }

    public void Abort()
    {
        // Only requests cancellation; "Aborting…" stays until RunAsync returns and StartAsync
        // replaces it with the result.
        _cancellation?.Cancel();
        Status = "Aborting…";
    }

    // ---- wiring ----

    /// <summary>
    /// preset ranges, 160 m to 4 m; the last entry, "Custom", stands for hand-typed edges.
    /// </summary>
    public static readonly SweepBand[] Bands =
    {
        new("160 m", 1_810_000, 2_000_000),
        new("80 m",  3_500_000, 3_800_000),
        new("60 m",  5_258_500, 5_406_500),
        new("40 m",  7_000_000, 7_200_000),
        new("30 m",  10_100_000, 10_150_000),
        new("20 m",  14_000_000, 14_350_000),
        new("17 m",  18_068_000, 18_168_000),
        new("15 m",  21_000_000, 21_450_000),
        new("12 m",  24_890_000, 24_990_000),
        new("10 m",  28_000_000, 29_700_000),
        new("6 m",   50_000_000, 52_000_000),
        new("4 m",   70_000_000, 70_500_000),
        new("Custom", 14_000_000, 14_350_000),
    };

    /// <summary>
    /// Step widths in hertz; dividing the span by one of these gives the point counts used
    /// throughout.
    /// </summary>
    public static readonly SweepStep[] StepOptions =
    {
        new(1_000), new(2_000), new(5_000), new(10_000), new(25_000), new(50_000),
    };

    /// <summary>
    /// Watts passed to RunAsync and quoted in the consent dialog.
    /// </summary>
    public static readonly SweepPower[] PowerOptions =
    {
        new(5), new(10), new(20), new(30),
    };

    /// <summary>
    /// a typed value could be any resolution, so the number of points is capped.
    /// </summary>
    private const int MaximumPoints = 2000;

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Every property change is raised by name through this helper.
    /// </summary>
    private void OnChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
