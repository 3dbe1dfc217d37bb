using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NAudio.Wave;
using FT710Remote.Audio;
using FT710Remote.Cluster;

namespace FT710Remote.Contrib;

/// <summary>
/// The radio context for one instant of an audio contribution - read once per
/// tick by the caller and handed in, so these classes never touch the rig
/// themselves and stay testable.
/// </summary>
public sealed record CwContributionRadioSnapshot(
    bool Connected,
    bool Transmitting,
    long? FrequencyHz,
    string Mode,
    long FilterWidthHz,
    int? FilterIndex,
    int? IfShiftHz,
    int PreampIndex,
    int AttIndex,
    int CwPitchHz,
    string Source)
{
    public string FrontEnd => PreampIndex switch { 0 => "IPO", 1 => "AMP1", 2 => "AMP2", _ => "?" };
    public bool IsCw => Mode is "CW" or "CW-L" or "CW-R" or "CW-U";
}

public sealed record CwContributionResult(
    string WavePath,
    string MetadataPath,
    double DurationSeconds,
    CwContributionMetadata Metadata);

/// <summary>
/// Records one operating session - or 20-minute part of one - as mono 8 kHz
/// WAV plus a structured metadata sidecar.
///
/// Coordination: the output capture thread (AcceptAudio) and the radio
/// polling thread (Observe) share one lock.
/// </summary>
public sealed class CwContributionRecorder
{
    public const int SampleRate = 8000;
    public static readonly TimeSpan PartLength = TimeSpan.FromMinutes(20);
    public static readonly TimeSpan MinAudio = TimeSpan.FromSeconds(20);
    /// <summary>Audio from this long after PTT releases is still dropped.</summary>
    public static readonly TimeSpan TxTail = TimeSpan.FromMilliseconds(500);
    public const int SpotWindowHz = 3_000;
    public const int MaxDecoderHintChars = 40_000;

    private readonly object _gate = new();
    private readonly string _folder;
    private readonly string _appVersion;
    private readonly Func<bool> _transmitting;
    private readonly Func<DateTime> _clock;
    private readonly long _partSamples;

    private bool _active;
    private DateTime _sessionStart;
    private string _sessionId = "";
    private string _installId = "";
    private string _source = "local";
    private string _decoderName = "";
    private int _part;
    private int _inputRate;             // 0 until the first accepted chunk
    private long _totalSamples;
    private MonoResampler? _resampler;
    private bool _wasTx;
    private DateTime _txEndedUtc = DateTime.MinValue;
    private CwContributionRadioSnapshot? _lastRadio;

    // current part
    private WaveFileWriter? _writer;
    private string? _temporary;
    private long _samplesWritten;
    private long _skippedFormat;
    private long _clipped;
    private float _peak;
    private CwContributionMetadata? _meta;

    // observation state (all guarded by _gate)
    private readonly List<float> _mono = new();
    private readonly List<float> _resampled = new();
    private readonly List<CwContributionResult> _completed = new();
    private CwContributionPause? _openPause;
    private long? _lastHz;  private string? _lastMode;
    private long _lastWidth = -1;  private string? _lastFrontEnd;
    private readonly HashSet<string> _spotKeys = new();
    private string _lastDecoderText = "";

    public CwContributionRecorder(string folder, string appVersion, Func<bool> transmitting,
        Func<DateTime>? clock = null, TimeSpan? partLength = null)
    {
        _folder = folder;
        _appVersion = appVersion;
        _transmitting = transmitting;
        _clock = clock ?? (() => DateTime.UtcNow);
        // For example, the default 20 minutes is 1200 s × 8000 = 9,600,000 samples per part.
        _partSamples = (long)((partLength ?? PartLength).TotalSeconds * SampleRate);
    }

    public bool IsRecording { get { lock (_gate) return _active; } }
    public bool IsPausedForTx { get { lock (_gate) return _openPause is not null; } }
    public DateTime StartedUtc { get { lock (_gate) return _sessionStart; } }
    public double AudioSeconds { get { lock (_gate) return _totalSamples / (double)SampleRate; } }

    public void Start(CwContributionRadioSnapshot radio, string installId, string decoderName, string decoderText)
    {
        lock (_gate)
        {
            if (_active) return;
            Directory.CreateDirectory(_folder);
            _sessionStart = _clock();
            // The six hex characters keep sessions started within the same second distinct.
            _sessionId = _sessionStart.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6];
            _installId = installId;
            _source = radio.Source;
            _decoderName = decoderName;
            _part = 0;
            _totalSamples = 0;
            _resampler = null; _inputRate = 0;
            _wasTx = false; _txEndedUtc = DateTime.MinValue;
            _lastRadio = null;
            _lastDecoderText = decoderText ?? "";
            _completed.Clear();
            _active = true;
            BeginPart(_sessionStart);
        }
        // A decode already in progress when Start() runs is genuine context.
        Observe(radio, Array.Empty<DxSpot>(), decoderText);
    }

    /// <summary>Called under the lock.</summary>
    private void BeginPart(DateTime now)
    {
        _part++;
        // Audio goes to a hidden temporary name and is renamed only when kept, so a partial part
        // never looks like a finished file.
        _temporary = Path.Combine(_folder, ".cw-" + Guid.NewGuid().ToString("N") + ".wav");
        _writer = new WaveFileWriter(_temporary, new WaveFormat(SampleRate, 16, 1));
        _samplesWritten = 0;
        _skippedFormat = 0; _clipped = 0; _peak = 0;
        _openPause = null;
        _spotKeys.Clear();
        _lastHz = null; _lastMode = null; _lastWidth = -1; _lastFrontEnd = null;
        _meta = new CwContributionMetadata
        {
            StartUtc = now,
            AppVersion = _appVersion,
            InstallId = _installId,
            Source = _source,
            SessionId = _sessionId,
            Part = _part,
            InputSampleRate = _inputRate == 0 ? null : _inputRate,
            DecoderHint = new CwContributionDecoderHint { Decoder = _decoderName },
        };
        // A new part repeats the last known radio state at offset 0, so its metadata stands alone.
        if (_lastRadio is not null) LogRadio(_lastRadio, now, 0);
        // A part starting during TX (or still inside the release tail) opens
        // a pause immediately.
        if (_wasTx || now - _txEndedUtc < TxTail)
        {
            _meta.TxPauses.Add(_openPause = new CwContributionPause
            {
                StartUtc = now,
            });
        }
    }

    /// <summary>Output capture thread.</summary>
    public void AcceptAudio(CapturedAudioChunk chunk)
    {
        // The transmit state is read before taking the lock, so a slow callback does not hold up
        // the polling thread's Observe.
        bool txNow = _transmitting();
        lock (_gate)
        {
            if (!_active || _writer is null) return;
            var now = _clock();
            if (txNow) { _wasTx = true; return; }
            // _txEndedUtc is set on the first non-transmitting chunk, not at the actual release,
            // so the tail is measured from when capture noticed it.
            if (_wasTx) { _wasTx = false; _txEndedUtc = now; }
            // Audio is dropped until TxTail has passed since the last transmitting chunk, so the
            // release tail never reaches the file. With the 500 ms tail, a chunk arriving 300 ms
            // after PTT release is discarded.
            if (now - _txEndedUtc < TxTail) return;
            // Once a rate is fixed, chunks at a different rate are counted and skipped. Feeding
            // them to the resampler built for the first rate would put audio at the wrong speed
            // into the file.
            if (_inputRate != 0 && chunk.Format.SampleRate != _inputRate)
            {
                _skippedFormat++;  // the capture is about to be replaced
                return;
            }
            _mono.Clear();
            if (!MonoResampler.TryChannelZero(chunk.Bytes, chunk.Format, _mono))
            {
                _skippedFormat++;
                return;
            }
            // The resampler and input rate are fixed by the first accepted chunk and survive part
            // changes; they are reset only in Start.
            if (_resampler is null)
            {
                _inputRate = chunk.Format.SampleRate;
                _resampler = new MonoResampler(_inputRate, SampleRate);
                _meta!.InputSampleRate = _inputRate;
            }
            _resampled.Clear();
            _resampler.Process(CollectionsMarshal.AsSpan(_mono), _resampled);
            WriteSamples(_resampled);
            // A part can overshoot _partSamples by up to one chunk, since the check runs after the
            // whole chunk is written. The new part starts at the same instant the old one
            // finishes.
            if (_samplesWritten >= _partSamples)
            {
                FinishPart(now, "part_full");
                BeginPart(now);
            }
        }
    }

    /// <summary>Called under the lock.</summary>
    private void WriteSamples(List<float> samples)
    {
        if (samples.Count == 0 || _writer is null) return;
        var bytes = new byte[samples.Count * 2];
        for (int i = 0; i < samples.Count; i++)
        {
            float f = samples[i];
            float abs = MathF.Abs(f);
            if (abs > _peak) _peak = abs;
            if (abs >= 1.0f) _clipped++;
            // Values outside -1..1 are clamped to the 16-bit range instead of wrapping. For
            // example, 1.2 becomes 32767 and is counted as clipped.
            short s = (short)Math.Clamp((int)Math.Round(f * short.MaxValue), short.MinValue, short.MaxValue);
            // Samples are written little-endian, low byte first, as 16-bit PCM WAV requires.
            bytes[2 * i] = (byte)s;
            bytes[2 * i + 1] = (byte)(s >> 8);
        }
        _writer.Write(bytes, 0, bytes.Length);
        _samplesWritten += samples.Count;
        _totalSamples += samples.Count;
    }

    private void LogRadio(CwContributionRadioSnapshot radio, DateTime now, double offset)
    {
        _meta!.RadioChanges.Add(new CwContributionRadioChange
        {
            Utc = now,
            AudioOffsetSeconds = Math.Round(offset, 3),
            FrequencyHz = radio.FrequencyHz,
            Mode = radio.Mode,
            FilterWidthHz = radio.FilterWidthHz,
            FilterIndex = radio.FilterIndex,
            IfShiftHz = radio.IfShiftHz,
            FrontEnd = radio.FrontEnd,
            AttIndex = radio.AttIndex,
            CwPitchHz = radio.CwPitchHz,
        });
        _lastHz = radio.FrequencyHz; _lastMode = radio.Mode; _lastWidth = radio.FilterWidthHz; _lastFrontEnd = radio.FrontEnd;
    }

    /// <summary>
    /// Radio polling thread (every tick), including disconnected ticks.
    /// </summary>
    public void Observe(CwContributionRadioSnapshot radio, IEnumerable<DxSpot> spots, string decoderText)
    {
        lock (_gate)
        {
            if (!_active || _meta is null) return;
            var now = _clock();
            double offset = _samplesWritten / (double)SampleRate;
            _lastRadio = radio;

            // Only frequency, mode, width and front end trigger a new entry. A change to IF shift,
            // attenuator or pitch alone is recorded only with the next logged change.
            if (radio.FrequencyHz != _lastHz || radio.Mode != _lastMode
                || radio.FilterWidthHz != _lastWidth || radio.FrontEnd != _lastFrontEnd)
                LogRadio(radio, now, offset);

            // The pause window matches the audio gate in AcceptAudio, including the tail, so
            // pauses cover the audio that was actually dropped.
            bool inPause = radio.Transmitting || _wasTx || now - _txEndedUtc < TxTail;
            if (inPause && _openPause is null)
                _meta.TxPauses.Add(_openPause = new CwContributionPause { StartUtc = now, AudioOffsetSeconds = Math.Round(offset, 3) });
            else if (!inPause && _openPause is not null)
            {
                _openPause.EndUtc = now;
                _openPause = null;
            }
            // _wasTx is set here as well, so the tail applies even when capture delivers no chunk
            // during transmit. It is cleared only by AcceptAudio.
            if (radio.Transmitting) _wasTx = true;

            // Spots are "showing at audio offset X" context: any entry in the
            // +-3 kHz window while the part runs, deduplicated by key only
            // because the same cached snapshot is replayed for every tick.
            if (radio.FrequencyHz is { } hz)
            {
                // Spots received up to 15 minutes before the session started still count as
                // context. DuringRecording marks which ones arrived after this part began.
                var oldest = _sessionStart - TimeSpan.FromMinutes(15);
                foreach (var spot in spots)
                {
                    if (Math.Abs(spot.FrequencyHz - hz) > SpotWindowHz || spot.ReceivedUtc < oldest) continue;
                    // Frequency is keyed in 100 Hz steps, so the same spot re-reported a few Hz
                    // apart is listed once per part.
                    var key = spot.DxCall + "|" + spot.FrequencyHz / 100 + "|" + spot.Spotter + "|" + spot.SpotTime;
                    if (!_spotKeys.Add(key)) continue;
                    _meta.DxSpots.Add(new CwContributionSpot
                    {
                        ReceivedUtc = spot.ReceivedUtc,
                        SpotTime = spot.SpotTime,
                        Spotter = spot.Spotter,
                        DxCall = spot.DxCall,
                        FrequencyHz = spot.FrequencyHz,
                        Comment = spot.Comment,
                        OffsetFromVfoHz = spot.FrequencyHz - hz,
                        DuringRecording = spot.ReceivedUtc >= _meta.StartUtc,
                        SeenAudioOffsetSeconds = Math.Round(offset, 3),
                    });
                }
            }
            AppendDecoderText(decoderText ?? "");
        }
    }

    /// <summary>
    /// Accumulates the decoder's visible draft text as a bounded hint. The
    /// appended delta (largest suffix of the previous snapshot present in the
    /// new one) is what gives the rolling draft useful length.
    /// </summary>
    private void AppendDecoderText(string text)
    {
        var hint = _meta!.DecoderHint!;
        string delta = DecoderDelta(_lastDecoderText, text);
        _lastDecoderText = text;
        // After the hint reaches MaxDecoderHintChars, further text is dropped, but
        // _lastDecoderText keeps tracking so deltas stay correct.
        if (delta.Length == 0 || hint.Text.Length >= MaxDecoderHintChars) return;
        // A delta that would cross the limit is cut to the remaining room, so the hint never
        // exceeds 40,000 characters.
        hint.Text += delta.Length + hint.Text.Length > MaxDecoderHintChars
            ? delta[..(MaxDecoderHintChars - hint.Text.Length)] : delta;
    }

    /// <summary>
    /// The part of <paramref name="current"/> that is new since
    /// <paramref name="previous"/> (empty for a not yet advanced snapshot). The
    /// delta follows the largest suffix of the previous snapshot found in the
    /// new one; when nothing overlaps, the whole snapshot is new.
    /// </summary>
    public static string DecoderDelta(string previous, string current)
    {
        // An unchanged or empty snapshot adds nothing, which stops every tick from replaying the
        // same draft.
        if (current.Length == 0 || current == previous) return "";
        if (previous.Length == 0) return current;
        if (current.StartsWith(previous, StringComparison.Ordinal)) return current[previous.Length..];
        // The draft rolled: the longest previous suffix that recurs in the
        // snapshot marks where the old text ended.
        for (int n = Math.Min(previous.Length, 80); n >= 12; n = n * 2 / 3)
        {
            var tail = previous[^n..];
            // LastIndexOf picks the latest recurrence, so text repeated in the draft does not pull
            // older text back in as new.
            int at = current.LastIndexOf(tail, StringComparison.Ordinal);
            if (at >= 0) return current[(at + n)..];
        }
        // The newline separates unrelated text from the hint already held.
        return current.Length > 0 ? "\n" + current : "";   // unrelated text
    }

    /// <summary>Completed parts, waiting to be uploaded. The uploader owns the files afterwards.</summary>
    public IReadOnlyList<CwContributionResult> TakeCompletedParts()
    {
        lock (_gate)
        {
            var done = _completed.ToList();
            _completed.Clear();
            return done;
        }
    }

    /// <summary>
    /// Stops recording. Samples still buffered in the resampler are dropped.
    /// Returns every completed part, including the final one if it qualifies.
    /// </summary>
    public IReadOnlyList<CwContributionResult> Stop(CwContributionRadioSnapshot? radio, IEnumerable<DxSpot> spots, string decoderText, string stopReason)
    {
        // The final observation runs before finishing, so the last radio state and decoder text
        // land in the final part.
        if (radio is not null) Observe(radio, spots ?? Array.Empty<DxSpot>(), decoderText);
        lock (_gate)
        {
            if (!_active) return Array.Empty<CwContributionResult>();
            FinishPart(_clock(), stopReason);
            _active = false;
        }
        return TakeCompletedParts();
    }

    /// <summary>Called under the lock. Keeps the part only if it has at least MinAudio of audio - short recordings are not useful data.</summary>
    private void FinishPart(DateTime now, string reason)
    {
        var meta = _meta!;
        long samples = _samplesWritten;
        var temporary = _temporary;
        // The writer is disposed before the move so the WAV header is finalised and the file is
        // released.
        _writer?.Dispose();
        _writer = null;
        _temporary = null;
        _meta = null;
        if (_openPause is not null) { _openPause.EndUtc = now; _openPause = null; }
        meta.EndUtc = now;
        meta.StopReason = reason;
        meta.AudioSeconds = Math.Round(samples / (double)SampleRate, 3);
        meta.PeakLevel = Math.Round(_peak, 4);
        meta.ClippedSamples = _clipped;
        meta.SkippedChunks = _skippedFormat;

        if (temporary is null) return;
        // Under 20 seconds is 160,000 samples at 8 kHz. A shorter part is deleted, and its
        // metadata is never written.
        if (samples < MinAudio.TotalSeconds * SampleRate)
        {
            TryDelete(temporary);
            return;
        }
        // Parts after the first get "-pN". A numeric suffix avoids overwriting an existing file of
        // the same name.
        var baseName = "CW-" + _sessionStart.ToString("yyyyMMdd-HHmmss") + (meta.Part > 1 ? "-p" + meta.Part : "");
        var wave = Path.Combine(_folder, baseName + ".wav");
        for (int n = 2; File.Exists(wave); n++)
            wave = Path.Combine(_folder, $"{baseName}-{n}.wav");
        try
        {
            // The file is recorded as a result only after both the move and the metadata write
            // succeed. If the metadata write fails, the moved WAV stays on disk without an entry.
            File.Move(temporary, wave);
            meta.LocalId = Path.GetFileNameWithoutExtension(wave);
            var metadataPath = MetadataPathFor(wave);
            File.WriteAllText(metadataPath, meta.ToJson());
            _completed.Add(new CwContributionResult(wave, metadataPath, samples / (double)SampleRate, meta));
        }
        catch
        {
            // a full disk, for instance - the part is not kept
        }
    }

    public static string MetadataPathFor(string wave)
    {
        // CW-….wav -> CW-….contrib.json
        return Path.ChangeExtension(wave, ".contrib.json");
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }
}
