/*
 * Holds one equalizer band's frequency, level and bandwidth for data binding, raising change
 * notifications and forwarding user edits to the radio session. Values read back from the radio go
 * through ApplyFromState, which sets a flag so the same setters refresh the UI without sending
 * those values back.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using FT710Remote.Radio;

namespace FT710Remote.ViewModels;

public sealed class EqBandViewModel : INotifyPropertyChanged
{
    private readonly IRadioSession _svc;
    private readonly int _band;
    private readonly int _freqBase;
    /// <summary>
    /// True only while ApplyFromState runs; each setter checks it to skip the radio call.
    /// </summary>
    private bool _applying;
    private int _freqIdx, _level, _bwth;
    private bool _enabled;

    public string Title { get; }
    public int FreqMax { get; }

    public EqBandViewModel(IRadioSession svc, int band, string title, int freqMax, int freqBase)
    {
        _svc = svc; _band = band; Title = title; FreqMax = freqMax; _freqBase = freqBase;
    }

    public int FreqIdx
    {
        get => _freqIdx;
        set { if (_freqIdx == value) return; _freqIdx = value; OnChanged(); OnChanged(nameof(FreqText));
              if (!_applying) _svc.SetEqFreq(_band, value); }
    }
    /// <summary>
    /// Index 0 means off; otherwise, with base 100 and index 3, this shows 400 Hz.
    /// </summary>
    public string FreqText => _freqIdx == 0 ? "OFF" : $"{_freqBase + _freqIdx * 100} Hz";

    public int Level
    {
        get => _level;
        set { if (_level == value) return; _level = value; OnChanged(); OnChanged(nameof(LevelText));
              if (!_applying) _svc.SetEqLevel(_band, value); }
    }
    /// <summary>
    /// Positive levels get an explicit plus sign, so 3 shows as +3 dB; zero and negatives show as
    /// they are.
    /// </summary>
    public string LevelText => $"{(_level > 0 ? "+" : "")}{_level} dB";

    public int Bwth
    {
        get => _bwth;
        set { if (_bwth == value) return; _bwth = value; OnChanged(); OnChanged(nameof(BwthText));
              if (!_applying) _svc.SetEqBwth(_band, value); }
    }
    public string BwthText => _bwth.ToString();

    /// <summary>
    /// Raises a notification on every set and never reaches the radio.
    /// </summary>
    public bool IsEnabled { get => _enabled; set { _enabled = value; OnChanged(); } }

    public void ApplyFromState(int f, int l, int b)
    {
        // A setter whose value is already equal returns early, so unchanged fields raise no
        // notification.
        _applying = true; FreqIdx = f; Level = l; Bwth = b; _applying = false;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
}
