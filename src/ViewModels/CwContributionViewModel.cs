/*
 * Lets the user record receive audio into tagged files and send them through a background upload
 * queue. Contribute checks consent, the connection and audio capture, then starts the recorder and
 * a half-second timer. Each tick feeds the recorder the radio snapshot, spots and decoder metadata
 * and queues every finished part. Stop, or losing the connection, ends the session and queues the
 * rest. The uploader's worker-thread events are marshalled to the constructing thread, where
 * RefreshQueue rebuilds the one-line queue summary, the progress bar and the command states.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using FT710Remote.Cluster;
using FT710Remote.Contrib;
using FT710Remote.Infrastructure;

namespace FT710Remote.ViewModels;

/// <summary>
/// Opt-in: records receive audio (tagged with the radio state) for the CW decoder's training
/// corpus, and queues finished recordings for sending to BRALEBEX.
/// </summary>
public sealed class CwContributionViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly Func<CwContributionRadioSnapshot> _radio;
    private readonly Func<IEnumerable<DxSpot>> _spots;
    private readonly Func<(string Fragment, string Metadata)> _decoder;
    private readonly Func<bool> _ensureCapture;
    private readonly Action<CwContributionResult>? _saved;
    private readonly string _settingsPath;
    private readonly CwContributionRecorder _recorder;
    private readonly CwContributionUploader _uploader;
    private readonly DispatcherTimer _timer;
    private CwContributionSettings _settings;
    private double _progress;
    private bool _uploading;
    /// <summary>
    /// Captured at construction, so the timer and all uploader callbacks run on the thread that
    /// built the view model.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private string _status = "";
    public ICommand ContributeCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand RetryCommand { get; }
    public string QueueText { get; private set; } = "";
    public bool IsRecording => _recorder.IsRecording;

    /// <summary>False when this build is not configured for contributions.</summary>
    public bool IsAvailable => CwContributionSettings.Available;
    public string Status { get => _status; private set { if (_status == value) return; _status = value; Changed(); } }
    /// <summary>
    /// Changes under 0.05 are ignored, so a stream of small upload progress reports does not raise
    /// a notification each time.
    /// </summary>
    public double Progress { get => _progress; private set { if (Math.Abs(_progress - value) < 0.05) return; _progress = value; Changed(); } }
    public bool IsUploading { get => _uploading; private set { if (_uploading == value) return; _uploading = value; Changed(); } }
    public CwContributionSettings Settings => _settings;
    public CwContributionUploader Uploader => _uploader;

    // Asks for consent with a dialog owned by the main window; replaceable.
    public Func<CwContributionSettings, bool> RequestConsent { get; set; } = settings =>
        new CwContributionConsentWindow { Owner = Application.Current?.MainWindow }.ShowDialog() == true;

    public CwContributionViewModel(
        Func<CwContributionRadioSnapshot> radio,
        Func<IEnumerable<DxSpot>> spots,
        Func<(string Fragment, string Metadata)> decoder,
        Func<bool> transmitting,
        string recordingsFolder,
        Func<bool>? ensureCapture = null,
        Action<CwContributionResult>? saved = null,
        string? settingsPath = null,
        CwContributionUploader? uploader = null)
    {
        _radio = radio;
        _spots = spots;
        _decoder = decoder;
        // Without a callback, capture is assumed to be running already.
        _ensureCapture = ensureCapture ?? (() => true);
        _saved = saved;
        _settingsPath = settingsPath ?? CwContributionSettings.DefaultPath;
        _settings = CwContributionSettings.Load(_settingsPath);
        _recorder = new CwContributionRecorder(recordingsFolder, UpdateService.CurrentVersion.ToString(3), transmitting);
        _uploader = uploader ?? new CwContributionUploader(CwContributionUploader.DefaultQueueFolder, CwContributionUploader.DefaultEndpoint());
        // Both callbacks fire on the uploader's worker thread: marshal to ours,
        // and REPLACE the progress text rather than appending.
        _uploader.ItemChanged += _ => _dispatcher.BeginInvoke(new Action(RefreshQueue));
        _uploader.Progress += (item, sent, total) => _dispatcher.BeginInvoke(new Action(() =>
        {
            // Example: 5242880 of 10485760 bytes sets Progress to 50 and the status to "5.0 of
            // 10.0 MB". A zero total gives 0 instead of dividing by zero.
            Progress = total > 0 ? 100.0 * sent / total : 0;
            // A recording session owns the status line, so send progress only shows while nothing
            // is being recorded.
            if (!_recorder.IsRecording)
            {
                Status = $"Sending {item.Name}: {sent / 1048576.0:0.0} of {total / 1048576.0:0.0} MB";
            }
        }));
        _timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += (_, _) => Tick();
        ContributeCommand = new RelayCommand(_ => Contribute(), _ => !_recorder.IsRecording);
        StopCommand = new RelayCommand(_ => Stop("user"), _ => _recorder.IsRecording);
        // Retry is offered only while at least one item is pending or failed.
        RetryCommand = new RelayCommand(_ => _uploader.RetryAll(),
            _ => _uploader.Items.Any(i => i.State is CwUploadState.Pending or CwUploadState.Failed));
        // The summary is built right away from items the uploader already holds, even when
        // contributions are not available.
        RefreshQueue();
        if (IsAvailable)
        {
            _uploader.Start();
        }
    }

    /// <summary>
    /// The capture's chunks, passed to the recorder, which keeps them only while recording.
    /// </summary>
    public void AcceptAudio(FT710Remote.Audio.CapturedAudioChunk chunk) => _recorder.AcceptAudio(chunk);

    /// <summary>
    /// Shows a short how-to in the status line while nothing is being recorded.
    /// </summary>
    public void ShowHowTo()
    {
        if (_recorder.IsRecording)
        {
            return;
        }
        Status = "Tune to some CW, then press Contribute CW recording. Press Stop whenever you like.";
    }

    public void Contribute()
    {
        if (_recorder.IsRecording || !IsAvailable)
        {
            return;
        }
        // Consent is asked only once. Accepting it saves version 1 and the time, so later sessions
        // skip the dialog; refusing records nothing.
        if (!_settings.HasConsent)
        {
            if (!RequestConsent(_settings))
            {
                Status = "Not recording - consent not given.";
                return;
            }
            _settings.ConsentVersion = 1;
            _settings.ConsentUtc = DateTime.UtcNow;
            _settings.Save(_settingsPath);
        }
        var radio = _radio();
        if (!radio.Connected)
        {
            Status = "Connect the radio first, then tune to some CW.";
            return;
        }
        // Make sure receive audio capture is running.
        if (!_ensureCapture())
        {
            Status = "RX audio capture could not be started.";
            return;
        }
        // The decoder's current fragment and metadata are taken at start and given to the recorder
        // with the snapshot and install id.
        var (fragment, metadata) = _decoder();
        try
        {
            _recorder.Start(radio, _settings.InstallId, fragment, metadata);
        }
        catch (Exception ex)
        {
            Status = "Could not start: " + ex.Message;
            return;
        }
        Status = radio.IsCw
            ? "Recording RX for the CW decoder - press Stop when you've recorded enough"
            : "Recording RX (tip: CW mode with a CW signal in the passband is what's needed)";
        // The timer starts only after the recorder has started, so Tick never sees a session that
        // failed to begin.
        _timer.Start();
        Changed(nameof(IsRecording));
        // The commands' CanExecute depends on IsRecording, so WPF is told to ask again at once.
        CommandManager.InvalidateRequerySuggested();
    }

    private void Tick()
    {
        // The timer stops itself once recording has ended by any route.
        if (!_recorder.IsRecording)
        {
            _timer.Stop();
            return;
        }
        var radio = _radio();
        _recorder.Observe(radio, SafeSpots(), _decoder().Metadata);
        // Finished parts reach the queue every tick, exactly as if the session had ended.
        Queue(_recorder.TakeCompletedParts());
        // Parts are queued before the disconnect check, so audio recorded up to the disconnect is
        // still sent.
        if (!radio.Connected)
        {
            Stop("disconnected");
            return;
        }
        var elapsed = DateTime.UtcNow - _recorder.StartedUtc;
        // Example: 95 seconds shows as 1:35, and 3723 seconds as 1:02:03.
        Status = _recorder.IsPausedForTx
            ? "Recording paused while transmitting"
            : "Recording RX for the CW decoder - " + (elapsed.TotalHours >= 1 ? elapsed.ToString(@"h\:mm\:ss") : elapsed.ToString(@"m\:ss"))
            + " - press Stop when you've recorded enough";
    }

    private IEnumerable<DxSpot> SafeSpots()
    {
        // Spots are copied into a list so a failing source cannot break a tick or a stop; any
        // exception gives an empty list.
        try { return _spots().ToList(); } catch { return []; }
    }

    /// <summary>Stop, save, queue. Safe to call more than once and when not recording.</summary>
    public void Stop(string reason)
    {
        if (!_recorder.IsRecording)
        {
            return;
        }
        _timer.Stop();
        // Starts empty so a recorder exception still falls through to the notifications and the
        // too-short check.
        IReadOnlyList<CwContributionResult> results = [];
        try
        {
            var radio = _radio();
            var spots = SafeSpots();
            results = _recorder.Stop(radio, spots, _decoder().Metadata, reason);
        }
        catch (Exception ex)
        {
            Status = "Recording error: " + ex.Message;
        }
        Changed(nameof(IsRecording));
        CommandManager.InvalidateRequerySuggested();
        if (results.Count == 0)
        {
            // An error message already shown is not replaced by the too-short hint.
            if (!Status.StartsWith("Recording error"))
            {
                Status = "Too short to send (needs at least 20 s of receive audio).";
            }
            return;
        }
        Queue(results);
    }

    // Each finished part is handed to the saved callback and queued for sending;
    // a status line is shown while not recording.
    private void Queue(IReadOnlyList<CwContributionResult> parts)
    {
        // Each part is handled alone, so one part that fails to queue does not stop the others.
        foreach (var result in parts)
        {
            try
            {
                _saved?.Invoke(result);
            }
            catch
            {
                // Recording must keep the saved file and queue item even if the callback fails.
            }
            try
            {
                _uploader.Enqueue(result.WavePath, result.MetadataPath);
                if (!_recorder.IsRecording)
                {
                    Status = $"Saved {Path.GetFileName(result.WavePath)} ({result.DurationSeconds / 60.0:0.0} min) - sending to BRALEBEX";
                }
            }
            catch (Exception ex)
            {
                Status = "Not queued: " + ex.Message;
            }
        }
        if (parts.Count > 0)
        {
            RefreshQueue();
        }
    }

    private void RefreshQueue()
    {
        var all = _uploader.Items;
        int pending = all.Count(item => item.State == CwUploadState.Pending);
        int failed = all.Count(item => item.State == CwUploadState.Failed);
        int sent = all.Count(item => item.State == CwUploadState.Sent);
        CwUploadItem? active = all.FirstOrDefault(item => item.State == CwUploadState.Uploading);
        IsUploading = active != null;
        // Sent bytes are divided by 16000 and then by 60; for example, 960000 bytes shows as 1
        // min.
        double sentMinutes = all.Where(item => item.State == CwUploadState.Sent).Sum(item => item.Bytes) / 16000.0 / 60.0;

        // One line summarises the whole queue.
        var parts = new List<string>();
        if (sent > 0)
        {
            parts.Add($"{sent} sent ({sentMinutes:0} min) - thank you");
        }
        if (active != null)
        {
            parts.Add("sending 1");
        }
        if (pending > 0)
        {
            // The summary names the pending item due soonest, and shows its retry time and error
            // only after it has been tried at least once.
            CwUploadItem next = all.Where(item => item.State == CwUploadState.Pending).OrderBy(item => item.NextAttemptUtc).First();
            parts.Add(next.Attempts <= 0 ? $"{pending} waiting" : $"{pending} waiting (retry {next.NextAttemptUtc.ToLocalTime():HH:mm}: {next.LastError})");
        }
        if (failed > 0)
        {
            // Only the error of the last failed item in the list is shown.
            parts.Add($"{failed} failed: {all.Last(item => item.State == CwUploadState.Failed).LastError}");
        }
        // Example: two sent and one waiting for the first time gives "2 sent (N min) - thank you ·
        // 1 waiting".
        QueueText = string.Join(" · ", parts);
        Changed(nameof(QueueText));

        // The bar shows send progress; with nothing recording or sending it returns to 0.
        if (!_recorder.IsRecording && active == null)
        {
            Progress = 0;
            CwUploadItem? lastSent = all.Where(item => item.State == CwUploadState.Sent).OrderByDescending(item => item.SentUtc ?? DateTime.MinValue).FirstOrDefault();
            // Only a leftover "Sending" progress line is replaced with the result; other messages
            // stay.
            if (Status.StartsWith("Sending"))
            {
                Status = pending == 0 && failed == 0 && lastSent != null
                    ? "Sent " + lastSent.Name + " - thank you!"
                    : pending > 0
                    ? "Couldn't send yet - it will try again automatically."
                    : "Sending failed - see below.";
            }
        }
        // Retry's CanExecute depends on item states, so the command is checked again after every
        // refresh.
        CommandManager.InvalidateRequerySuggested();
    }

    public void Dispose()
    {
        // Stopping before the uploader is disposed lets the last parts be saved and queued first.
        if (_recorder.IsRecording)
        {
            Stop("app_closing");
        }
        _timer.Stop();
        _uploader.Dispose();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
