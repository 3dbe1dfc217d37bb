/*
 * Drives a TUNE button that keys a CW carrier for a chosen time so a match can be adjusted, then
 * enforces a rest before the next run. Watts, seconds and the high-SWR stop start from
 * TuneCarrierSetting.Current, and each change is written back through Save unless Persist is off.
 * ToggleCommand stops a running tune or calls StartAsync, which checks connection, remote use and
 * PTT, asks for consent once, then awaits TuneCarrier.RunAsync with a token that Stop and StopNow
 * cancel. After a run that keyed, _restUntil is set and a 250 ms timer counts the rest down and
 * re-enables the button.
 */
using System.Windows.Threading;
using System.Windows;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows.Input;
using FT710Remote.Radio;
using FT710Remote.Infrastructure;

namespace FT710Remote.ViewModels;

/// <summary>
/// Transmits a steady carrier so a station with no ATU can be matched.
/// </summary>
public sealed class TuneCarrierViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The Seconds setter rejects any value not in this list.
    /// </summary>
    public static int[] SecondsOptions => TuneCarrierSetting.SecondsOptions;

    /// <summary>
    /// Above this wattage PowerWarning shows its text.
    /// </summary>
    public const int AmberAboveWatts = 50;

    private readonly RadioService _radio;
    private readonly Func<bool> _remoteInUse;
    private readonly TuneCarrier _tune;
    private CancellationTokenSource _cancellation;
    /// <summary>
    /// Held in UTC; the default value lies in the past, so there is no rest before the first run.
    /// </summary>
    private DateTime _restUntil;
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so the tick handler can set bound properties
    /// directly.
    /// </summary>
    private readonly DispatcherTimer _restTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(250),
    };

    /// <summary>
    /// TUNE transmits, so it asks before a run. Tests set this to auto-approve.
    /// </summary>
    internal Func<string, bool> Confirm { get; set; } = text =>
        System.Windows.MessageBox.Show(text, "TUNE — this transmits",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;

    /// <summary>
    /// Preferences are saved per change by default; tests turn this off so they
    /// do not write the operator's settings.
    /// </summary>
    internal bool Persist { get; set; } = true;
    /// <summary>
    /// Set after the first Yes and never cleared in this class, so later runs skip the dialog.
    /// </summary>
    private bool _confirmed;
    private int _watts;
    private int _seconds;
    private bool _stopOnHighSwr;
    private bool _tuning;
    private string _remaining = "";
    private string _status = "Ready.";

    public TuneCarrierViewModel(RadioService radio, Func<bool> remoteInUse, TuneCarrier tune = null)
    {
        _radio = radio;
        _remoteInUse = remoteInUse;
        _tune = tune ?? new TuneCarrier(radio);

        // start from the saved preferences
        var preferences = TuneCarrierSetting.Current;
        _watts = preferences.Watts;
        _seconds = preferences.Seconds;
        _stopOnHighSwr = preferences.StopOnHighSwr;

        // Enabled while tuning so STOP always works, otherwise only once the rest is over.
        ToggleCommand = new RelayCommand(async _ =>
        {
            if (IsTuning) Stop(); else await StartAsync();
        }, _ => IsTuning || RestRemaining <= TimeSpan.Zero);

        // RestRemaining raises no change by itself, so each tick refreshes it and the command; at
        // zero the timer stops and the status resets only if no tune is running.
        _restTimer.Tick += (_, _) =>
        {
            if (RestRemaining <= TimeSpan.Zero)
            {
                _restTimer.Stop();
                if (!IsTuning) Status = "Ready.";
            }
            else Status = $"Resting {RestRemaining.TotalSeconds:0} s before the next tune.";
            OnChanged(nameof(RestRemaining));
            CommandManager.InvalidateRequerySuggested();
        };
    }

    public int Watts
    {
        get => _watts;
        set
        {
            // Out-of-range input is clamped, e.g. 150 → 100, and an unchanged value returns before
            // saving.
            int v = Math.Clamp(value, 5, 100);
            if (_watts == v) return;
            _watts = v;
            Save();
            OnChanged(nameof(Watts));
            OnChanged(nameof(PowerWarning));
        }
    }

    public int Seconds
    {
        get => _seconds;
        set
        {
            if (!SecondsOptions.Contains(value) || _seconds == value) return;
            _seconds = value;
            Save();
            OnChanged(nameof(Seconds));
        }
    }

    public bool StopOnHighSwr
    {
        get => _stopOnHighSwr;
        set
        {
            if (_stopOnHighSwr == value) return;
            _stopOnHighSwr = value;
            Save();
            OnChanged(nameof(StopOnHighSwr));
        }
    }

    public string PowerWarning =>
        Watts > AmberAboveWatts ? "Above typical amplifier tuning drive." : "";

    public bool IsTuning
    {
        get => _tuning;
        private set
        {
            _tuning = value;
            OnChanged(nameof(IsTuning));
            OnChanged(nameof(ButtonText));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public string ButtonText => IsTuning ? "STOP" : "TUNE";
    public string RemainingText { get => _remaining; private set { _remaining = value; OnChanged(nameof(RemainingText)); } }
    public string Status { get => _status; private set { _status = value; OnChanged(nameof(Status)); } }

    /// <summary>
    /// Computed from the clock on every read, which is why the timer and the finally block raise
    /// its change.
    /// </summary>
    public TimeSpan RestRemaining => _restUntil <= DateTime.UtcNow ? TimeSpan.Zero : _restUntil - DateTime.UtcNow;

    /// <summary>
    /// A quarter of the keyed time, rounded up to whole seconds: 10 s keyed → 2.5 → 3 s rest; 60 s
    /// → 15 s.
    /// </summary>
    internal static TimeSpan RestAfter(TimeSpan keyed) => TimeSpan.FromSeconds(Math.Ceiling(keyed.TotalSeconds / 4));

    internal async Task StartAsync(TimeSpan? durationForTests = null)
    {
        // Returns silently here; the button is already disabled during a rest.
        if (IsTuning || RestRemaining > TimeSpan.Zero) return;
        if (!_radio.State.Connected) { Status = "Connect the radio first."; return; }
        if (_remoteInUse())
        {
            Status = "A remote operator is connected. Disconnect them before tuning.";
            return;
        }
        if (_radio.State.Ptt)
        {
            Status = "The radio is already transmitting.";
            return;
        }

        if (!_confirmed)
        {
            // one consent, then retained for the session
            var consent = Confirm(
                $"TUNE will TRANSMIT a CW carrier at {Watts} W for up to {Seconds} seconds.\n\n" +
                "Make sure an antenna, amplifier or dummy load is connected.\n\n" +
                "It stops by itself when the time is up, and immediately on STOP, Escape or PTT. Your mode and power are restored afterwards.\n\nStart tuning?");
            if (!consent) return;
            _confirmed = true;
        }

        IsTuning = true; // flips ButtonText to STOP
        Status = $"Transmitting a {Watts} W carrier.";
        _cancellation = new CancellationTokenSource();
        var progress = new Progress<TuneCarrierProgress>(p =>
        {
            // a report arriving after the run ended must not overwrite the final status
            if (!IsTuning) return;
            // Minutes and zero-padded seconds, e.g. 75 s remaining → "1:15".
            RemainingText = $"{(int)p.Remaining.TotalMinutes}:{p.Remaining.Seconds:00}";
            Status = $"Transmitting   {p.Watts:0} W   SWR {p.Swr:0.0}:1";
        });

        // Shows the full time before the first report, e.g. 120 → "2:00".
        RemainingText = $"{Seconds / 60}:{Seconds % 60:00}";
        try
        {
            // durationForTests, when given, replaces the chosen Seconds.
            var result = await _tune.RunAsync(durationForTests ?? TimeSpan.FromSeconds(Seconds), Watts, StopOnHighSwr, progress, _cancellation.Token);
            Status = result.Message;
            // Only a run that actually keyed starts a rest, so a run that never transmitted can be
            // retried at once.
            if (result.Keyed > TimeSpan.Zero) { _restUntil = DateTime.UtcNow + RestAfter(result.Keyed); _restTimer.Start(); }
        }
        finally
        {
            IsTuning = false;
            RemainingText = "";
            _cancellation?.Dispose();
            _cancellation = null;
            // The rest may have just begun, so the button's enabled state and any bound countdown
            // are refreshed.
            OnChanged(nameof(RestRemaining));
        }
    }

    public void Stop()
    {
        // Only cancels; IsTuning stays true until RunAsync returns and StartAsync's finally clears
        // it.
        if (!IsTuning) return;
        _cancellation?.Cancel(); // TuneCarrier.RunAsync observes the token and keys the radio off
        Status = "Stopping…";
    }

    /// <summary>
    /// Stop, unconditionally and without waiting, also dropping PTT directly.
    /// </summary>
    public void StopNow()
    {
        if (!IsTuning) return;
        // Also drops PTT directly instead of waiting for RunAsync, and leaves the status
        // unchanged.
        _cancellation?.Cancel();
        try { _radio.SetPtt(false); } catch { /* disconnect raced us - nothing left to key */ }
    }

    private void Save()
    {
        // With Persist off, the values still change in memory but nothing is written.
        if (Persist) TuneCarrierSetting.Save(_watts, _seconds, _stopOnHighSwr);
    }

    public ICommand ToggleCommand { get; }
    public event PropertyChangedEventHandler PropertyChanged;
    private void OnChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new(name));
}
