/*
 * Records received audio into WAV files in a folder. It also lists and plays those recordings,
 * deletes them, and passes them to an optional transmit callback. Start only arms a recording by
 * choosing a hidden temporary file. AcceptAudio then writes each incoming chunk under _gate, and
 * Stop takes the same lock to close the writer before renaming the file, writing a JSON sidecar
 * and putting the item at the top of Recordings. Sidecars written here and by AddContribution are
 * read back by Load on the next construction. Playback uses one player and reader pair that
 * StopPlayback releases; starting a recording, transmitting or deleting stops any playback first.
 */
using FT710Remote.Audio;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace FT710Remote.ViewModels;

public sealed record RxRecordingInfo(string FilePath, DateTime StartedUtc, double DurationSeconds, long? FrequencyHz, string Callsign)
{
    public string DateTimeText => StartedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
    /// <summary>
    /// Under an hour minutes are not padded, so 95 seconds shows as 1:35; 3725 seconds crosses the
    /// 3600 threshold and shows as 1:02:05.
    /// </summary>
    public string DurationText => TimeSpan.FromSeconds(DurationSeconds).ToString(DurationSeconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
    /// <summary>
    /// For example 7074000 Hz shows as 7.074000 MHz; a null frequency gives empty text.
    /// </summary>
    public string FrequencyText => FrequencyHz is long hz ? (hz / 1_000_000.0).ToString("0.000000") + " MHz" : "";
}

public sealed class RxRecordingViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly Func<long?> _frequency;
    /// <summary>
    /// Captured on the constructing thread so status text produced in AcceptAudio can be posted
    /// back to it.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Guards _recording, _writer, _format and _temporary between AcceptAudio and Stop.
    /// </summary>
    private readonly object _gate = new();
    private NAudio.Wave.WaveFileWriter? _writer;
    private NAudio.Wave.WaveFormat? _format;
    private string? _temporary;
    private DateTime _started, _lastStatusUpdate;
    private long? _recordFrequency;
    private NAudio.Wave.WaveOutEvent? _player;
    private NAudio.Wave.AudioFileReader? _reader;
    private bool _recording;
    /// <summary>
    /// Counted even for chunks that are dropped, and reported in the status when a recording ends
    /// with no audio.
    /// </summary>
    private long _chunks, _bytes;
    private string _callsign = "", _status = "Ready";
    private readonly Action<string>? _transmit;
    private readonly Func<string, bool>? _canTransmit;
    private readonly Func<bool>? _ensureCapture;
    private readonly string _folder;
    public bool IsRecording => _recording;
    public string Folder => _folder;
    public string Callsign { get => _callsign; set { _callsign = value; Changed(); } }
    public string Status { get => _status; private set { _status = value; Changed(); } }
    public ObservableCollection<RxRecordingInfo> Recordings { get; } = new();
    private RxRecordingInfo? _selected;
    /// <summary>
    /// Play, Transmit and Delete fall back to Selected when given no parameter, so a new selection
    /// must make them re-evaluate.
    /// </summary>
    public RxRecordingInfo? Selected { get => _selected; set { _selected = value; Changed(); CommandManager.InvalidateRequerySuggested(); } }
    public ICommand RecordCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand PlayCommand { get; }
    public ICommand StopPlaybackCommand { get; }
    public ICommand TransmitCommand { get; }
    public ICommand DeleteCommand { get; }
    public RxRecordingViewModel(Func<long?> frequency, Action<string>? transmit = null, Func<string, bool>? canTransmit = null, string? folder = null, Func<bool>? ensureCapture = null)
    {
        _frequency = frequency; _transmit = transmit; _canTransmit = canTransmit;
        _ensureCapture = ensureCapture;
        // Falls back to a folder under local application data; CreateDirectory does nothing if it
        // already exists.
        _folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "RX Recordings");
        Directory.CreateDirectory(_folder);
        Load();
        RecordCommand = new RelayCommand(_ => Start(), _ => !_recording);
        StopCommand = new RelayCommand(_ => Stop(), _ => _recording);
        PlayCommand = new RelayCommand(p => Play(p as RxRecordingInfo ?? Selected), p => (p as RxRecordingInfo ?? Selected) is { } item && File.Exists(item.FilePath));
        StopPlaybackCommand = new RelayCommand(_ => StopPlayback(), _ => _player is not null);
        TransmitCommand = new RelayCommand(p =>
        {
            if ((p as RxRecordingInfo ?? Selected) is { } item) { StopPlayback(); _transmit?.Invoke(item.FilePath); }
        }, p => (p as RxRecordingInfo ?? Selected) is { } item && (_canTransmit?.Invoke(item.FilePath) ?? false));
        // Deleting is blocked while recording.
        DeleteCommand = new RelayCommand(p => Delete(p as RxRecordingInfo ?? Selected), p => !_recording && (p as RxRecordingInfo ?? Selected) is not null);
    }
    private void Load()
    {
        // Newest files by creation time come first, and a file that cannot be opened as audio is
        // skipped silently.
        foreach (var file in Directory.EnumerateFiles(_folder, "*.wav").OrderByDescending(File.GetCreationTimeUtc))
        {
            try
            {
                using var reader = new NAudio.Wave.AudioFileReader(file);
                var metadata = ReadMetadata(file);
                // Without a readable sidecar, the start time falls back to the file's creation
                // time and the callsign to empty text.
                Recordings.Add(new RxRecordingInfo(file, metadata?.StartedUtc ?? File.GetCreationTimeUtc(file), reader.TotalTime.TotalSeconds, metadata?.FrequencyHz, metadata?.Callsign ?? ""));
            }
            catch { }
        }
    }
    private static string MetadataPath(string wav) => Path.ChangeExtension(wav, ".json");
    private sealed record Metadata(DateTime StartedUtc, long? FrequencyHz, string Callsign);
    private static Metadata? ReadMetadata(string wav)
    {
        try
        {
            var path = MetadataPath(wav);
            // A missing or unparsable sidecar yields null rather than an error.
            return File.Exists(path) ? JsonSerializer.Deserialize<Metadata>(File.ReadAllText(path)) : null;
        }
        catch { return null; }
    }
    private void Start()
    {
        StopPlayback();
        // When a capture check is supplied and reports failure, nothing is armed and recording
        // state stays unchanged.
        if (_ensureCapture is not null && !_ensureCapture())
        {
            Status = "RX recording unavailable - RX audio capture could not be started.";
            return;
        }
        _started = DateTime.UtcNow;
        _lastStatusUpdate = DateTime.MinValue;
        _recordFrequency = _frequency();
        // The writer is created lazily from the first chunk, so the file takes the capture's own
        // format.
        _format = null; _writer = null;
        _chunks = _bytes = 0;
        // The dot-prefixed GUID name keeps the in-progress file distinct from the final RX- names.
        _temporary = Path.Combine(_folder, "." + Guid.NewGuid().ToString("N") + ".wav");
        _recording = true;
        Status = "Recording RX - waiting for audio";
        Changed(nameof(IsRecording));
        CommandManager.InvalidateRequerySuggested();
    }
    public void AcceptAudio(CapturedAudioChunk chunk)
    {
        lock (_gate)
        {
            if (!_recording || _temporary is null) return;
            _chunks++; _bytes += chunk.Bytes.Length;
            if (_writer is null) { _format = chunk.Format; _writer = new NAudio.Wave.WaveFileWriter(_temporary, chunk.Format); }
            // Chunks whose sample rate, bit depth, channel count or encoding differ from the first
            // chunk are dropped, which keeps the file in a single format.
            if (_format is null || _format.SampleRate != chunk.Format.SampleRate || _format.BitsPerSample != chunk.Format.BitsPerSample || _format.Channels != chunk.Format.Channels || _format.Encoding != chunk.Format.Encoding) return;
            _writer.Write(chunk.Bytes, 0, chunk.Bytes.Length);
        }
        // Status is refreshed at most every 250 ms, and this check runs outside the lock.
        if (DateTime.UtcNow - _lastStatusUpdate >= TimeSpan.FromMilliseconds(250))
        {
            _lastStatusUpdate = DateTime.UtcNow;
            _dispatcher.BeginInvoke(() => Status = $"Recording RX - {(DateTime.UtcNow - _started):m\\:ss}");
        }
    }
    private void Stop()
    {
        string? source;
        // Disposing the writer and clearing _temporary under the lock means a chunk arriving later
        // returns early instead of writing to a closed file.
        lock (_gate) { if (!_recording) return; _recording = false; _writer?.Dispose(); _writer = null; _format = null; source = _temporary; _temporary = null; }
        try
        {
            // A file shorter than 64 bytes is treated as holding no samples and is deleted.
            if (source is null || !File.Exists(source) || new FileInfo(source).Length < 64)
            {
                if (source is not null) File.Delete(source);
                Status = $"RX recording stopped - no RX audio samples received. (chunks={_chunks}, bytes={_bytes})"; return;
            }
            // The callsign is uppercased and filtered to ASCII letters, digits, '-' and '/', so "
            // test/p " becomes TEST/P; in the file name '/' becomes '-', giving a suffix of
            // -TEST-P.
            var callsign = new string((Callsign.Trim().ToUpperInvariant()).Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '/').ToArray());
            var folder = _folder;
            // The timestamp comes from _started, which is UTC, and the overwrite flag on Move
            // replaces an existing file of the same name.
            var dest = Path.Combine(folder, $"RX-{_started:yyyyMMdd-HHmmss}{(callsign.Length>0?"-"+callsign.Replace('/', '-'):"")}.wav");
            File.Move(source, dest, true);
            using var reader = new NAudio.Wave.AudioFileReader(dest);
            var item = new RxRecordingInfo(dest, _started, reader.TotalTime.TotalSeconds, _recordFrequency, callsign);
            File.WriteAllText(MetadataPath(dest), JsonSerializer.Serialize(new Metadata(item.StartedUtc, item.FrequencyHz, item.Callsign), new JsonSerializerOptions { WriteIndented = true }));
            // The new item goes to the top and is selected, and the callsign box is cleared for
            // the next recording.
            Recordings.Insert(0, item); Selected = item; Callsign = "";
            Status = "Saved " + Path.GetFileName(dest);
        }
        catch (Exception ex) { Status = "Recording error: " + ex.Message; }
        finally { Changed(nameof(IsRecording)); CommandManager.InvalidateRequerySuggested(); }
    }
    public void AddContribution(FT710Remote.Contrib.CwContributionResult result)
    {
        try
        {
            // Only the first radio change supplies the frequency; with none recorded it stays
            // null.
            var frequency = result.Metadata.RadioChanges.FirstOrDefault()?.FrequencyHz;
            var item = new RxRecordingInfo(result.WavePath, result.Metadata.StartUtc, result.DurationSeconds, frequency, "");
            // The sidecar lets Load restore this item later; if writing it fails, the item is not
            // added to the list.
            File.WriteAllText(MetadataPath(result.WavePath), JsonSerializer.Serialize(new Metadata(item.StartedUtc, item.FrequencyHz, item.Callsign), new JsonSerializerOptions { WriteIndented = true }));
            Recordings.Insert(0, item);
        }
        catch { }
    }
    private void Play(RxRecordingInfo? item)
    {
        if (item is null || AudioHardware.Disabled) return;
        try
        {
            StopPlayback();
            _reader = new NAudio.Wave.AudioFileReader(item.FilePath);
            _player = new NAudio.Wave.WaveOutEvent(); _player.Init(_reader);
            // PlaybackStopped fires at the end of the file as well as on errors, and PlayerStopped
            // uses it to release the player.
            _player.PlaybackStopped += PlayerStopped; _player.Play();
            Status = "Playing " + Path.GetFileName(item.FilePath);
            CommandManager.InvalidateRequerySuggested();
        }
        catch (Exception ex) { StopPlayback(); Status = "Playback error: " + ex.Message; }
    }
    /// <summary>
    /// The event may arrive off the UI thread, so teardown and the status update are posted to the
    /// dispatcher.
    /// </summary>
    private void PlayerStopped(object? sender, NAudio.Wave.StoppedEventArgs e) => _dispatcher.BeginInvoke(() =>
    {
        StopPlayback();
        if (e.Exception is not null) Status = "Playback error: " + e.Exception.Message;
    });
    private void StopPlayback()
    {
        // The field is cleared first and the handler is detached before Stop, so stopping here
        // does not queue another PlayerStopped teardown.
        var player = _player; _player = null;
        if (player is not null)
        {
            player.PlaybackStopped -= PlayerStopped;
            try { player.Stop(); } catch { }
            player.Dispose();
        }
        _reader?.Dispose(); _reader = null;
        CommandManager.InvalidateRequerySuggested();
    }
    private void Delete(RxRecordingInfo? item)
    {
        if (item is null) return;
        StopPlayback();
        // Removes the WAV, this class's sidecar and the contribution recorder's metadata file; the
        // list entry is removed only after all three deletions succeed.
        try { File.Delete(item.FilePath); File.Delete(MetadataPath(item.FilePath)); File.Delete(FT710Remote.Contrib.CwContributionRecorder.MetadataPathFor(item.FilePath)); Recordings.Remove(item); if (Selected == item) Selected = null; Status = "Recording deleted"; }
        catch (Exception ex) { Status = "Delete failed: " + ex.Message; }
    }
    /// <summary>
    /// An active recording is finished and saved before playback resources are released.
    /// </summary>
    public void Dispose() { if (_recording) Stop(); StopPlayback(); }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
