using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using FT710Remote.Audio;
using FT710Remote.Cw;

namespace FT710Remote.ViewModels;

/// <summary>
/// The CW decoder monitor: reads the RX audio stream and runs the decoder that
/// <see cref="CwDecoderSettings"/> picks - the classic envelope decoder, the neural decoder
/// (with or without HamSense), an external program, or classic and neural side by side for the
/// compare window. Own transmissions are not decoded. Decoded text is kept for the monitor and,
/// with a folder, written to a daily file with the VFO frequency.
/// </summary>
public sealed class CwDecoderViewModel : INotifyPropertyChanged, IDisposable
{
    public static string DefaultFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "CW Decodes");

    private const int MaxTextChars = 4000;
    private const int PollMs = 100;
    private static readonly string[] Decoders =
        [CwDecoderSettings.Classic, CwDecoderSettings.Neural, CwDecoderSettings.NeuralHamSense, CwDecoderSettings.External, CwDecoderSettings.Compare];

    private readonly Func<AudioVisualSource> _audio;
    private readonly Func<int> _pitch;
    private readonly Func<int?> _wpm;
    private readonly Func<bool> _transmitting;
    private readonly string? _folder;
    private readonly Func<long> _vfoHz;
    private readonly string? _settingsPath;
    private readonly CwDecoderSettings _settings;
    private readonly ExternalCwDecoderConfig? _externalConfig;
    private readonly object _gate = new();
    private readonly Timer? _timer;
    private readonly float[] _buffer = new float[65_536];
    private AudioVisualSource? _source;
    private long _position = -1;
    private CwDecoder? _classic;
    private NeuralCwDecoder? _neural;
    private ExternalCwDecoder? _external;
    private bool _wasTx;
    private string _text = "";
    private string _classicText = "";
    private long _loggedHz = -1;

    /// <param name="poll">True to read the audio every 100 ms on a timer of its own.</param>
    /// <param name="settingsPath">The decoder choice, saved when it changes; the external program is
    /// read from cw-external-decoder.json beside it. Null keeps the defaults and runs no
    /// external program.</param>
    public CwDecoderViewModel(Func<AudioVisualSource> audio, Func<int> pitchHz, Func<int?> radioWpm, Func<bool> transmitting,
        string? folder, bool poll, Func<long> vfoHz, string? settingsPath)
    {
        _audio = audio;
        _pitch = pitchHz;
        _wpm = radioWpm;
        _transmitting = transmitting;
        _folder = folder;
        _vfoHz = vfoHz;
        _settingsPath = settingsPath;
        _settings = CwDecoderSettings.Load(settingsPath);
        _externalConfig = ExternalCwDecoderConfig.Load(settingsPath is null ? null
            : Path.Combine(Path.GetDirectoryName(settingsPath)!, "cw-external-decoder.json"));
        Build();
        if (poll) _timer = new Timer(_ => Poll(), null, PollMs, PollMs);
    }

    public IReadOnlyList<string> DecoderOptions =>
        ["Classic", "Neural", "Neural + HamSense", _externalConfig?.Name ?? "External", "Compare"];

    public int DecoderIndex
    {
        get => Array.IndexOf(Decoders, _settings.Decoder);
        set
        {
            if (value < 0 || value >= Decoders.Length || value == DecoderIndex) return;
            lock (_gate)
            {
                _settings.Decoder = Decoders[value];
                _settings.Save(_settingsPath);
                Build();
            }
            Changed();
            Changed(nameof(CompareLeftHeader));
            Changed(nameof(CompareRightHeader));
        }
    }

    /// <summary>The chosen decoder's copy (the neural one when comparing), newest at the end.</summary>
    public string Text => _text;

    public string CompareLeftHeader => "Classic - " + (_classic is { } c ? $"{c.Wpm:0} WPM, {c.PitchLock}" : "OFF");
    public string CompareLeftText => _classicText;
    public string CompareRightHeader => DecoderOptions[Math.Max(0, DecoderIndex)] + " - " + Status;
    public string CompareRightText => _text;

    private string Status =>
        _neural?.Status ?? _external?.Status
        ?? (_settings.Decoder == CwDecoderSettings.External ? "NO EXTERNAL DECODER SET" : _classic is { } c ? $"{c.Wpm:0} WPM" : "");

    /// <summary>Starts the decoders the setting asks for and ends the others.</summary>
    private void Build()
    {
        var choice = _settings.Decoder;
        var classic = choice is CwDecoderSettings.Classic or CwDecoderSettings.Compare;
        var neural = choice is CwDecoderSettings.Neural or CwDecoderSettings.NeuralHamSense or CwDecoderSettings.Compare;
        var external = choice == CwDecoderSettings.External && _externalConfig is not null;
        _classic = classic ? _classic ?? new CwDecoder(48_000, _pitch(), _wpm() ?? 20) : null;
        if (!neural) { _neural?.Dispose(); _neural = null; }
        else
        {
            _neural ??= new NeuralCwDecoder(_settings.EffectiveModelPath);
            _neural.HamSense = choice == CwDecoderSettings.NeuralHamSense;
            _neural.LookaheadSeconds = _settings.LookaheadSeconds;
        }
        if (!external) { _external?.Dispose(); _external = null; }
        else _external ??= new ExternalCwDecoder(_externalConfig!);
    }

    /// <summary>Feeds the audio that came since the last poll to the running decoders.</summary>
    internal void Poll()
    {
        if (!Monitor.TryEnter(_gate)) return;
        string primary, left = "";
        try
        {
            var source = _audio();
            if (!ReferenceEquals(source, _source)) { _source = source; _position = -1; }
            var count = source.ReadFrom(ref _position, _buffer);
            var rate = source.SampleRate;
            var pitch = _pitch();
            if (_transmitting())
            {
                // What was heard before the transmission is decoded to its end; the transmission
                // itself is not.
                if (!_wasTx) { _neural?.Flush(pitch); _external?.Flush(); }
                _wasTx = true;
                count = 0;
            }
            else if (_wasTx)
            {
                _wasTx = false;
                _classic?.ResetAfterTransmit();
                _external?.Reset();
            }
            var samples = _buffer.AsSpan(0, count);
            if (_classic is { } classic)
            {
                classic.Configure(rate, pitch);
                if (_wpm() is { } wpm) classic.SetHomeSpeed(wpm);
                left = count > 0 ? classic.Process(samples) : "";
            }
            _neural?.Process(samples, rate, pitch);
            _external?.Process(samples, rate);
            primary = _neural?.TakeText() ?? _external?.TakeText() ?? left;
            _classicText = Keep(_classicText + left);
            _text = Keep(_text + primary);
        }
        finally { Monitor.Exit(_gate); }
        if (primary.Length > 0) { Log(primary); Changed(nameof(Text)); Changed(nameof(CompareRightText)); }
        if (left.Length > 0) Changed(nameof(CompareLeftText));
        Changed(nameof(CompareLeftHeader));
        Changed(nameof(CompareRightHeader));
    }

    private static string Keep(string text) => text.Length > MaxTextChars ? text[^MaxTextChars..] : text;

    /// <summary>Appends to the day's file, with a line naming the frequency whenever it changes.</summary>
    private void Log(string text)
    {
        if (_folder is null) return;
        try
        {
            Directory.CreateDirectory(_folder);
            var now = DateTime.UtcNow;
            var hz = _vfoHz();
            var heading = hz != _loggedHz ? $"\n[{now:HH:mm:ss}Z {hz / 1000.0:0.00} kHz]\n" : "";
            File.AppendAllText(Path.Combine(_folder, $"CW-{now:yyyy-MM-dd}.txt"), heading + text);
            _loggedHz = hz;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        lock (_gate)
        {
            _neural?.Dispose();
            _neural = null;
            _external?.Dispose();
            _external = null;
            _classic = null;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
