using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using FT710Remote.Cat;
using FT710Remote.Radio;

namespace FT710Remote.ViewModels;

public sealed class ControlViewModel : INotifyPropertyChanged
{
    private readonly IRadioSession _svc;
    private readonly ControlSpec _spec;
    private bool _applyingFromState;
    private DateTime _lastInput = DateTime.MinValue;
    /// <summary>
    /// The name says 0..100, but the range really runs from Min to Max as the spec gives it. Native
    /// values are turned into this scale by ToUi and back by ToNative.
    /// </summary>
    private double _value;   // 0..100 UI scale
    private bool _enabled;

    public string Name { get; }
    public string Label { get; }
    public double Min { get; }
    public double Max { get; }

    /// <summary>
    /// This slider's value lives only on this computer: nothing is sent to the radio
    /// and the radio's own reading never overwrites it.
    /// </summary>
    public bool SoftwareOnly { get; set; }

    public ControlViewModel(IRadioSession svc, string name, string label)
    {
        _svc = svc;
        Name = name;
        Label = label;
        _spec = Controls.All[name];
        // The UI range falls back from the spec's UI bounds, to the native bounds, to 0..100.
        Min = _spec.UiMin ?? _spec.VMin ?? 0;
        Max = _spec.UiMax ?? _spec.VMax ?? 100;
        _value = Min;
    }

    public double Value
    {
        get => _value;
        set
        {
            // Changes smaller than 0.5 are ignored. One rounded display step does not produce
            // repeated sends or echoes from state updates. For example, 42.3 to 42.6 is dropped.
            if (Math.Abs(_value - value) < 0.5)
            {
                return;
            }
            // Only real user input stamps _lastInput. Values from the radio must not start the 750
            // ms hold-off in ApplyFromState.
            if (!_applyingFromState)
            {
                _lastInput = DateTime.UtcNow;   // user input; suppress state-driven updates briefly
            }
            _value = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(DisplayValue));
            OnPropertyChanged(nameof(Tooltip));
            // Values from state are never sent back to the radio, which stops a feedback loop.
            // Read-only and PC-only sliders are not sent either.
            if (!_applyingFromState && _spec.Settable && !SoftwareOnly)
            {
                _svc.QueueControl(Name, _spec.ToNative(value));
            }
        }
    }

    public string DisplayValue => ((int)Math.Round(_value)).ToString();

    // Hover text that says what each control does.
    public string Tooltip => Name switch
    {
        "af_gain" => $"AF: audio listening level {DisplayValue}",
        "rf_gain" => $"RF gain: {DisplayValue}",
        "squelch" => $"Squelch: {DisplayValue}; suppresses audio below the receive threshold",
        "tx_power" => $"Transmit power: {DisplayValue} W",
        "mic_gain" => SoftwareOnly
            ? $"PC microphone level (this computer only; the radio's MIC GAIN is not changed): {DisplayValue}"
            : $"Microphone gain: {DisplayValue}",
        "proc_level" => $"Speech processor: {DisplayValue}; 0 turns processing off",
        "amc_level" => $"Automatic microphone control: {DisplayValue}",
        "monitor_level" => $"Transmit monitor level: {DisplayValue}",
        "dnr_level" => $"Digital noise reduction: {DisplayValue}; 0 turns DNR off",
        "nb_level" => $"Noise blanker: {DisplayValue}; 0 turns NB off",
        _ => $"{Label}: {DisplayValue}",
    };

    public bool IsEnabled
    {
        get => _enabled;
        set
        {
            _enabled = value;
            OnPropertyChanged();
        }
    }

    /// <summary>From a radio/PC state update. A slider the user is holding, or has just moved,
    /// is left alone unless <paramref name="force"/> is set.</summary>
    public void ApplyFromState(double native, bool force = false)
    {
        // Never let a radio poll override a PC-only slider.
        if (SoftwareOnly)
        {
            return;
        }
        if (!force)
        {
            if (_svc.SliderBusy(Name))
            {
                return;
            }
            // Radio readings are ignored for 750 ms after the user moves the slider. A poll that
            // is still in flight cannot snap the slider back to its old value.
            if (DateTime.UtcNow - _lastInput < TimeSpan.FromMilliseconds(750))
            {
                return;
            }
        }
        // The flag is reset without try/finally. If ToUi or a PropertyChanged handler throws,
        // later user input would be treated as coming from state.
        _applyingFromState = true;
        Value = _spec.ToUi(native);
        _applyingFromState = false;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
