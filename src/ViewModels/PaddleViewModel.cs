using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using FT710Remote.Cw;
using FT710Remote.Radio;

namespace FT710Remote.ViewModels;

/// <summary>
/// A paddle on the PC keys the radio: the contacts come from a serial port's DSR (dit) and CTS
/// (dah) or from the left and right Ctrl keys, the keyer (<see cref="PaddleKeyerRunner"/>)
/// times the elements, and each key change goes to the radio's Standard port and the sidetone.
/// </summary>
public sealed class PaddleViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly RadioService _radio;
    private readonly Func<bool> _mayKey;
    private readonly CwSidetonePlayer _sidetone;
    private readonly Func<int> _pitch;
    private readonly Func<(bool Enabled, float Volume)> _sidetoneSettings;
    private readonly string _settingsPath;
    private readonly object _gate = new();
    private PaddleSettings _settings;
    private PaddleKeyerRunner? _runner;
    private SerialPort? _port;
    private bool _leftCtrl, _rightCtrl;
    private volatile bool _keyDown;
    private int _wpm = 20;
    private string _status = "";
    // Remote keying: a key-up longer than this ends the burst (the station ends one 800 ms after it).
    private const double BurstGapMs = 600;
    private long _burst;
    private int _sequence;
    private double _burstStartMs, _lastUpMs = double.NegativeInfinity;

    public PaddleViewModel(RadioService radio, Func<bool> mayKey, CwSidetonePlayer sidetone, Func<int> pitch,
        Func<(bool, float)> sidetoneSettings, string settingsPath)
    {
        _radio = radio;
        _mayKey = mayKey;
        _sidetone = sidetone;
        _pitch = pitch;
        _sidetoneSettings = sidetoneSettings;
        _settingsPath = settingsPath;
        _settings = PaddleSettings.Load(settingsPath);
        Apply();
    }

    /// <summary>Setting new settings saves them and reopens the paddle input.</summary>
    public PaddleSettings Settings
    {
        get => _settings;
        set { _settings = value; value.Save(_settingsPath); Apply(); Changed(); Changed(nameof(UsesCtrlKeys)); }
    }

    public int Wpm
    {
        get => _wpm;
        set { _wpm = Math.Clamp(value, 4, 60); lock (_gate) if (_runner is not null) _runner.Wpm = _wpm; }
    }

    public bool UsesCtrlKeys => _settings.Source == PaddleSource.CtrlKeys;

    public bool IsKeying => _keyDown || _runner?.Busy == true;

    /// <summary>A remote station's radio: while set, key changes go to the station to play.</summary>
    public IRemoteCwKeySender? Remote { get; set; }

    public string Status { get => _status; private set { if (_status == value) return; _status = value; Changed(); } }

    /// <summary>Left Ctrl is the dit paddle and right Ctrl the dah, unless swapped.</summary>
    public void CtrlKey(bool left, bool down)
    {
        if (!UsesCtrlKeys) return;
        if (left) _leftCtrl = down; else _rightCtrl = down;
        Paddles(_leftCtrl, _rightCtrl);
    }

    public void ReleaseCtrlKeys()
    {
        _leftCtrl = _rightCtrl = false;
        if (UsesCtrlKeys) Paddles(false, false);
    }

    /// <summary>Ends the element in progress and keys up.</summary>
    public void Stop()
    {
        _leftCtrl = _rightCtrl = false;
        lock (_gate) _runner?.Reset();
        _sidetone.Stop();
        Changed(nameof(IsKeying));
    }

    /// <summary>Follows the radio: keying stops as soon as it may no longer key.</summary>
    public void Observe()
    {
        if (IsKeying && !_mayKey()) Stop();
        Changed(nameof(IsKeying));
    }

    private void Paddles(bool left, bool right)
    {
        var (dit, dah) = _settings.Swap ? (right, left) : (left, right);
        // A press is refused while the radio may not be keyed; a release always goes through.
        if ((dit || dah) && !_mayKey()) return;
        lock (_gate)
        {
            // The keyer starts with the first press: its timer is the Windows multimedia timer.
            _runner ??= new PaddleKeyerRunner(OnKey) { Mode = _settings.Mode, Wpm = _wpm };
            _runner.SetPaddles(dit, dah);
        }
    }

    /// <summary>The keyer's key changes, on its timing thread.</summary>
    private void OnKey(bool down, double atMs)
    {
        if (down && !_mayKey()) return;
        if (Remote is { } remote) SendRemote(remote, down, atMs);
        else
        {
            try { _radio.SetComputerCwKey(down); }
            catch (InvalidOperationException ex) { Status = ex.Message; return; }
        }
        var (enabled, volume) = _sidetoneSettings();
        if (down && enabled) _sidetone.Start(_pitch(), volume);
        _sidetone.SetTone(down && enabled);
        _keyDown = down;
        Changed(nameof(IsKeying));
    }

    /// <summary>
    /// One key change to the station. A key-down after a long enough key-up starts a new burst,
    /// which the station times afresh; within a burst each change carries its time from the
    /// burst's start, and the station holds changes back by the chosen delay to absorb jitter.
    /// </summary>
    private void SendRemote(IRemoteCwKeySender remote, bool down, double atMs)
    {
        if (down && atMs - _lastUpMs > BurstGapMs)
        {
            _burst++;
            _sequence = 0;
            _burstStartMs = atMs;
        }
        if (!down) _lastUpMs = atMs;
        remote.SendCwKey(_burst, _sequence++, atMs - _burstStartMs, down, false, _settings.StationDelayMs);
    }

    /// <summary>Opens the chosen input and sets the keyer's mode.</summary>
    private void Apply()
    {
        lock (_gate)
        {
            if (_runner is not null) _runner.Mode = _settings.Mode;
            _port?.Dispose();
            _port = null;
        }
        Status = _settings.Source switch { PaddleSource.Off => "PADDLE OFF", PaddleSource.CtrlKeys => "PADDLE: CTRL KEYS", _ => "" };
        if (_settings.Source != PaddleSource.SerialPort) return;
        if (string.IsNullOrWhiteSpace(_settings.Port)) { Status = "PADDLE PORT NOT SELECTED"; return; }
        try
        {
            // DTR and RTS feed the paddle contacts, which return on DSR and CTS.
            var port = new SerialPort(_settings.Port) { DtrEnable = true, RtsEnable = true };
            port.PinChanged += (_, _) => Paddles(port.DsrHolding, port.CtsHolding);
            port.Open();
            lock (_gate) _port = port;
            Status = "PADDLE: " + _settings.Port;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            Status = "PADDLE PORT BUSY: " + _settings.Port;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _port?.Dispose();
            _port = null;
            _runner?.Dispose();
            _runner = null;
        }
        _sidetone.Dispose();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
