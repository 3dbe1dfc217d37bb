using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace FT710Remote.Audio;

/// <summary>
/// Audio setup's level test of one capture endpoint: the PC microphone or the radio's receive
/// audio. It opens its own shared capture, or reads the running TX capture of the same
/// microphone. The view polls <see cref="Level"/> and <see cref="Status"/>.
/// </summary>
public sealed class MicrophoneLevelMonitor : IDisposable
{
    private readonly object _gate = new();
    private WasapiCapture? _capture;
    private MMDevice? _device;
    private Func<float>? _sharedLevel;
    private Func<long>? _sharedCallbacks;
    private Func<bool>? _sharedRunning;
    private long _sharedStart;
    private string _label = "Microphone";
    private string _status = "Ready";
    private readonly float[] _block = new float[4096];
    private float _level;
    private bool _heard;

    public bool IsRunning { get; private set; }

    /// <summary>Peak of the newest captured block, 0..1.</summary>
    public float Level => _sharedLevel is { } shared ? shared() : Volatile.Read(ref _level);

    public string Status
    {
        get
        {
            if (_sharedRunning is { } running)
            {
                if (!running()) return "The TX microphone capture has stopped.";
                return Describe(_sharedCallbacks!() > _sharedStart, Level);
            }
            return IsRunning ? Describe(Volatile.Read(ref _heard), Level) : _status;
        }
    }

    /// <summary>
    /// A test never opens the microphone a second time while the TX bridge already captures it;
    /// it reads the bridge instead. The radio's own endpoint is not a PC microphone.
    /// </summary>
    public static MicrophoneTestPlan Plan(AudioEndpointInfo? microphone, bool txRunning, string? txEndpointId)
    {
        if (microphone is null || microphone.IsUnavailable || microphone.IsFt710)
            return new(MicrophoneTestCaptureKind.Unavailable, null,
                "No PC microphone is available. Reconnect it or choose a PC microphone in Audio Setup.");
        if (txRunning && string.Equals(microphone.Id, txEndpointId, StringComparison.Ordinal))
            return new(MicrophoneTestCaptureKind.ExistingTxCapture, microphone.Id,
                "Reading the running TX microphone capture.");
        return new(MicrophoneTestCaptureKind.SeparateSharedCapture, microphone.Id,
            "Opening the microphone for the test.");
    }

    /// <summary>Opens a shared capture of the endpoint (the default one when none is given).</summary>
    public void Start(string? endpointId, string label)
    {
        Stop();
        _label = label;
        if (AudioHardware.Disabled)
        {
            _status = AudioHardware.DisabledStatus;
            return;
        }
        try
        {
            using var devices = new MMDeviceEnumerator();
            _device = string.IsNullOrWhiteSpace(endpointId)
                ? devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
                : devices.GetDevice(endpointId);
            var capture = new WasapiCapture(_device);
            capture.DataAvailable += (_, e) => Accept(e.Buffer, e.BytesRecorded, capture.WaveFormat);
            capture.RecordingStopped += (_, e) =>
            {
                if (e.Exception is null || !ReferenceEquals(capture, _capture)) return;
                Stop();
                _status = $"{_label} test stopped: {e.Exception.Message}";
            };
            _capture = capture;
            IsRunning = true;
            capture.StartRecording();
        }
        catch (Exception ex)
        {
            Stop();
            _status = $"{_label} test could not start: {ex.Message}";
        }
    }

    /// <summary>Shows the level of a capture that is already running for transmission.</summary>
    public void StartFromExistingCapture(string endpointId, Func<float> level, Func<long> callbacks, Func<bool> running)
    {
        Stop();
        _label = "Microphone";
        _sharedLevel = level;
        _sharedCallbacks = callbacks;
        _sharedRunning = running;
        _sharedStart = callbacks();
        IsRunning = true;
    }

    public void ShowUnavailable(string message)
    {
        Stop();
        _status = message;
    }

    /// <summary>Measures one captured block: its peak over every channel.</summary>
    internal void Accept(byte[] buffer, int bytes, WaveFormat format)
    {
        var samples = new RawSourceWaveStream(buffer, 0, bytes, format).ToSampleProvider();
        var peak = 0f;
        int read;
        while ((read = samples.Read(_block, 0, _block.Length)) > 0)
            for (var i = 0; i < read; i++)
                peak = Math.Max(peak, Math.Abs(_block[i]));
        Volatile.Write(ref _level, Math.Min(peak, 1f));
        Volatile.Write(ref _heard, true);
    }

    private string Describe(bool heard, float level)
    {
        if (!heard) return $"Listening to the {_label.ToLowerInvariant()}…";
        var dbfs = 20 * Math.Log10(Math.Max(level, 1e-5f));
        if (level >= 0.99f) return $"{_label} is clipping — turn its level down.";
        if (dbfs < -40) return $"{_label} level very low ({dbfs:0} dBFS) — check that it is not muted.";
        return $"{_label} level {dbfs:0} dBFS";
    }

    public void Stop()
    {
        lock (_gate)
        {
            var capture = _capture;
            _capture = null;
            if (capture is not null)
            {
                try { capture.StopRecording(); } catch { }
                capture.Dispose();
            }
            _device?.Dispose();
            _device = null;
        }
        _sharedLevel = null;
        _sharedCallbacks = null;
        _sharedRunning = null;
        Volatile.Write(ref _level, 0f);
        Volatile.Write(ref _heard, false);
        if (IsRunning) _status = $"{_label} test stopped";
        IsRunning = false;
    }

    public void Dispose() => Stop();
}
