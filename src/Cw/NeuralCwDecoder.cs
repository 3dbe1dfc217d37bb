/*
 * Turns a stream of receiver audio into CW text with an ONNX model, fed from the caller's thread
 * and decoded on one background worker, or inline when asked. Process cuts audio into
 * tenth-of-a-second pieces, decimates them to 4 kHz (stretched by the current slow-down factor)
 * and gathers either overlapping 10 s windows or, when a lookahead is set, a sliding 4 s window
 * stepped every 0.5 s; each becomes a Job on a queue. The worker runs the model, trims each window
 * to the part it owns, splits the copy by station pitch, decodes it greedily or through
 * HamSenseCtc, groups characters into overs and queues text that TakeText drains. Flush and Reset
 * end a stream, and the reset itself travels through the same queue so it lands after any pending
 * windows.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
namespace FT710Remote.Cw;
public sealed class NeuralCwDecoder : IDisposable
{
    /// <summary>
    /// Each window keeps model output only from its middle, dropping EdgeSeconds at both ends
    /// except at the stream's start or end; with windows 7 s apart, the window at 0–10 s keeps
    /// 0–8.5 s and the one at 7–17 s keeps 8.5–15.5 s, so kept parts meet without gap or overlap.
    /// </summary>
    public const double WindowSeconds = 10.0;
    public const double EdgeSeconds = 1.5;
    /// <summary>
    /// Time between model output frames; each frame's timestamp is the window start plus its index
    /// times this.
    /// </summary>
    private const double OutputHopSeconds = 0.01;
    private const double MinimumFinalSeconds = 0.5;
    /// <summary>
    /// Model output index 0 is the CTC blank and index k is Alphabet[k-1]; these 42 characters plus
    /// the blank give the 43 columns Run requires.
    /// </summary>
    private const string Alphabet = " ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789/?=.,";
    /// <summary>
    /// Factors by which audio is stretched before the model hears it, so a sender too fast for the
    /// model is slowed into its range; ChooseSlowDown only returns one of these.
    /// </summary>
    internal static readonly double[] SlowDownSteps = [1.0, 1.3, 1.6, 1.9];
    public bool FollowStations { get; set; } = true;
    public bool AutoSlowDown { get; set; } = true;
    /// <summary>
    /// A silence longer than OverGapSeconds starts a new over; a non-primary station's over needs
    /// StrayCharacters non-space characters before it is printed.
    /// </summary>
    const double OverGapSeconds = 2.5;
    const int StrayCharacters = 3;
    private readonly bool _inline;
    private readonly BlockingCollection<Job> _jobs;
    private readonly Thread _worker;
    private Station? _lastStation;
    private volatile int _stationCount;

    /// <summary>
    /// Decoding state for one signal found at an offset from the tuned pitch, kept across windows
    /// while that signal keeps being found; each window's first centre is the primary one.
    /// </summary>
    private sealed class Station
    {
        public double Offset;
        public bool Primary;
        /// <summary>
        /// Last argmax index of greedy decoding, carried across windows so a character spanning the
        /// boundary is not emitted twice.
        /// </summary>
        public int Previous;
        public HamSenseCtc? Search;
        public double HeldFrom;
        public bool Confirmed;
        /// <summary>
        /// Stream time of the station's last character, used to decide whether a new over runs on
        /// from the previous one, even across windows.
        /// </summary>
        public double LastEmitted = double.NegativeInfinity;
        /// <summary>
        /// In low-delay mode, text of a not yet confirmed non-primary station waits here, timed
        /// from HeldFrom, until it has enough characters.
        /// </summary>
        public readonly StringBuilder Held = new();
    }

    /// <summary>
    /// A run of characters from one station with no gap over OverGapSeconds; Continues marks one
    /// close enough to the station's previous output to run on without a separator.
    /// </summary>
    private sealed class Over
    {
        public required Station Station;
        public double Start;
        public double End;
        public bool Continues;
        public readonly StringBuilder Text = new();
    }
    /// <summary>
    /// Clamped to 0–3 s; any value above 0 selects the sliding 4 s window, where each decode keeps
    /// output up to this far behind the newest audio, and 0 selects full 10 s windows.
    /// </summary>
    public double LookaheadSeconds
    {
        get => _lookahead;
        set
        {
            value = Math.Clamp(value, 0, 3);
            if (value == _lookahead) return;
            Flush(_lastPitchHz);  // whatever the old delay hadn't printed yet goes out first
            _lookahead = value;
        }
    }
    private bool LowDelay => _lookahead > 0;
    public string ModelPath => _modelPath;
    private readonly ConcurrentQueue<string> _output = new();
    private readonly List<Station> _stations = new();
    private char _lastChar = ' ';
    readonly object _sessionLock = new();
    private InferenceSession? _session;
    private DateTime _loadedWriteUtc;
    private string _modelPath;
    private volatile bool _ready;
    private volatile string _status = "LOADING MODEL";
    /// <summary>
    /// 10 s and 7 s at the 4 kHz decimated rate; the 3 s carried between windows are the two edges.
    /// </summary>
    private const int Window4k = 40000;
    private const int Step4k = 28000;
    private readonly float[] _buffer = new float[Window4k];
    private int _buffered;
    private readonly List<float> _decimated = new();
    private CwDecimator? _decimator;
    private bool _firstWindow = true;
    /// <summary>
    /// True while nothing has been buffered since the last Reset, so Flush has nothing to send.
    /// </summary>
    private bool _flushed = true;
    public bool IsReady => _ready;
    public string Status => _status;
    /// <summary>
    /// Milliseconds of decode time per second of real, unslowed audio, from the totals Execute adds
    /// under the session lock; 0 until any work is counted.
    /// </summary>
    public double CostMsPerAudioSecond
    {
        get
        {
            lock (_sessionLock) return _workAudioSeconds <= 0 ? 0 :
                 _workTicks * 1000.0 / Stopwatch.Frequency / _workAudioSeconds;
        }
    }
    /// <summary>
    /// Longest time, in real seconds, from the start of printed low-delay copy to the end of the
    /// range that printed it; it only ever grows.
    /// </summary>
    internal double MaxCopyAgeSeconds { get; private set; }
    public int StationCount => _stationCount;
    public bool HamSense { get; set; }
    public double SlowDown => _slowDown;
    public double SenderWpm => _senderWpm;
    public double FastWpm => _fastWpm;
    public const double FastWindowSeconds = 4.0;
    public const double FastStepSeconds = 0.5;
    /// <summary>
    /// 4 s and 0.5 s at 4 kHz: 16000 and 2000 samples.
    /// </summary>
    private const int FastWindow4k = (int)(FastWindowSeconds * 4000);
    private const int FastStep4k = (int)(FastStepSeconds * 4000);
    private readonly List<float> _recent = new();
    private long _fastTotal;
    private int _sinceStep;
    /// <summary>
    /// Stream time up to which low-delay output has already been handed out; the next job keeps
    /// from here.
    /// </summary>
    private double _keptUpTo;
    private double _lastPitchHz = 700;
    private double _lookahead;
    private readonly CwSpeedEstimate _speed = new();
    private double _fastWpm = DefaultFastWpm;
    private double _slowDown = 1.0;
    internal const double DefaultFastWpm = 44;
    const double Hysteresis = 4.0;
    /// <summary>
    /// Walks up the steps while the sender divided by the step is still above fastWpm, then down
    /// while the next lower step would leave it at least Hysteresis below. With fastWpm 44 and
    /// current 1.0, 60 wpm gives 60/1.3 = 46.2 &gt; 44 and 60/1.6 = 37.5, so 1.6; if the sender
    /// then drops to 50, 50/1.3 = 38.5 ≤ 40 steps down to 1.3, while 50/1.0 = 50 stops there. A
    /// non-positive speed keeps the current factor.
    /// </summary>
    internal static double ChooseSlowDown(double current, double senderWpm,
                                          double fastWpm = DefaultFastWpm)
    {
        if (senderWpm <= 0) return current;
        // A current value not among the steps starts the search from 1.0.
        int k = Math.Max(0, Array.IndexOf(SlowDownSteps, current));
        while (k < SlowDownSteps.Length - 1
               && senderWpm / SlowDownSteps[k] > fastWpm) k++;
        while (k > 0 && senderWpm / SlowDownSteps[k - 1] <= fastWpm - Hysteresis) k--;
        return SlowDownSteps[k];
    }
    const double UnknownSpeedResetSeconds = 8.0;
    private double _senderWpm;
    private double _secondsSinceSpeed;
    private double _lastMeasureWpm;
    private double _windowStartSeconds;
    private long _workTicks;
    private double _workAudioSeconds;
    /// <summary>
    /// Reads fast_wpm from a JSON file beside the model with the same base name; a missing file, a
    /// parse error, a non-number or a value outside 20–80 all give DefaultFastWpm.
    /// </summary>
    internal static double ReadFastWpm(string modelPath)
    {
        try
        {
            string json = Path.ChangeExtension(modelPath!, ".json")!;
            if (!File.Exists(json)) return DefaultFastWpm;
            using var doc = JsonDocument.Parse(File.ReadAllText(json));
            return doc.RootElement.TryGetProperty("fast_wpm", out var e)
                   && e.TryGetDouble(out double v) && v >= 20 && v <= 80
                ? v : DefaultFastWpm;
        }
        catch (Exception) { return DefaultFastWpm; }
    }
    private readonly HamSenseCtc.History _heard = new();
    /// <summary>
    /// With runInline the model loads now and every job runs on the caller's thread, leaving _jobs
    /// and _worker null; otherwise a below-normal background thread starts and its first job loads
    /// the model, so IsReady turns true later.
    /// </summary>
    public NeuralCwDecoder(string modelPath, bool runInline = false)
    {
        _modelPath = modelPath;
        _fastWpm = ReadFastWpm(modelPath);
        _inline = runInline;
        if (_inline) { EnsureSession(); return; }
        _jobs = new BlockingCollection<Job>();
        _worker = new Thread(Work) { IsBackground = true, Name = "Neural CW decoder",
                                     Priority = ThreadPriority.BelowNormal };
        _worker.Start();
        _jobs.Add(Job.Load);
    }

    /// <summary>
    /// Paths differing only in case count as the same. Clearing the loaded write time makes the
    /// next EnsureSession load the new file even if it carries the same timestamp.
    /// </summary>
    public void SetModelPath(string path)
    {
        if (string.Equals(path, _modelPath, StringComparison.OrdinalIgnoreCase)) return;
        _modelPath = path;
        _fastWpm = ReadFastWpm(path);
        _loadedWriteUtc = default;
        _ready = false;
        _status = "LOADING MODEL";
        Enqueue(Job.Load);
    }

    /// <summary>
    /// Feeds audio at any rate in pieces of a tenth of a second (at least one sample), so speed
    /// following and slow-down changes can act between pieces; 48 kHz gives 4800-sample pieces.
    /// Empty input or a non-positive rate is ignored.
    /// </summary>
    public void Process(ReadOnlySpan<float> samples, int rate, double pitchHz)
    {
        if (samples.Length == 0 || rate <= 0) return;
        int block = Math.Max(1, rate / 10);
        for (int pos = 0; pos < samples.Length; pos += block)
            ProcessBlock(samples.Slice(pos, Math.Min(block, samples.Length - pos)), rate, pitchHz);
    }

    /// <summary>
    /// Decimates one piece to 4 kHz, appends it to the buffer of the current mode, queues a job
    /// whenever a step or window completes, then updates the speed estimate.
    /// </summary>
    void ProcessBlock(ReadOnlySpan<float> samples, int rate, double pitchHz)
    {
        if (_decimator is null || _decimator.InputRate != rate || _decimator.SlowDown != _slowDown)
        {
            // A new input rate discards everything buffered; a changed slow-down only needs a new
            // decimator.
            if (_decimator is not null && _decimator.InputRate != rate) Reset();
            _decimator = new(rate, _slowDown);
        }
        _decimated.Clear();
        _decimator.Process(samples, _decimated);
        var x = CollectionsMarshal.AsSpan(_decimated);
        // Slowed audio lowers the tone by the same factor, so the model is given the pitch it will
        // actually hear: 700 Hz at 1.6 becomes 437.5 Hz.
        double modelPitch = pitchHz / _slowDown;
        _lastPitchHz = pitchHz;
        int j = 0;
        while (LowDelay && j < x.Length)
        {
            // Takes only as much as completes the current 0.5 s step, so one job is queued per
            // 2000 samples even when a piece spans several steps.
            int n = Math.Min(x.Length - j, FastStep4k - _sinceStep);
            for (int i = 0; i < n; i++) _recent.Add(x[j + i]);
            // Only the newest 4 s are kept for the model.
            if (_recent.Count > FastWindow4k)
                _recent.RemoveRange(0, _recent.Count - FastWindow4k);
            _fastTotal += n;
            _sinceStep += n;
            j += n;
            _flushed = false;
            if (_sinceStep < FastStep4k) continue;
            _sinceStep = 0;
            EnqueueLowDelay(modelPitch, false);
        }
        while (!LowDelay && j < x.Length)
        {
            // Fills the 10 s buffer; when full, a copy is queued and the last 3 s slide to the
            // front, so the next window starts 7 s later and is queued after 7 s more audio.
            int n = Math.Min(x.Length - j, Window4k - _buffered);
            x.Slice(j, n).CopyTo(_buffer.AsSpan(_buffered));
            _buffered += n;
            j += n;
            _flushed = false;
            if (_buffered < Window4k) continue;
            Enqueue(new Job(_buffer.ToArray(), modelPitch, _firstWindow, last: false, slowDown: _slowDown,
                            startSeconds: _windowStartSeconds, followStations: FollowStations, hamSense: HamSense));
            _firstWindow = false;
            _windowStartSeconds += Step4k / 4000.0;
            Array.Copy(_buffer, Step4k, _buffer, 0, Window4k - Step4k);
            _buffered = Window4k - Step4k;
        }
        // With automatic slow-down off, any factor still in force drops back to 1.0.
        if (AutoSlowDown) FollowSpeed(x, modelPitch, (double)samples.Length / rate, pitchHz);
        else if (_slowDown != 1.0) ChangeSlowDown(1.0, pitchHz);
    }

    /// <summary>
    /// Keeps the sender speed from the estimator and switches slow-down when that speed calls for
    /// it; _secondsSinceSpeed counts real seconds since the last believed reading.
    /// </summary>
    void FollowSpeed(ReadOnlySpan<float> x, double modelPitch, double seconds, double pitchHz)
    {
        _secondsSinceSpeed += seconds;
        if (_speed.Add(x, modelPitch))
        {
            // A wrong reading has to be said twice, same to the wpm, before the decoder changes its mind.
            double wpm = _speed.Wpm * _slowDown;
            // The estimator hears slowed audio, so its figure is multiplied back by the factor (25
            // wpm at 1.6 is a 40 wpm sender). After a reading of 40, a 45 is believed (5 ≤ 6) but
            // a 47 is not and becomes the new reference.
            bool believed = wpm > 0 && _lastMeasureWpm > 0
                            && Math.Abs(wpm - _lastMeasureWpm) <= 0.15 * _lastMeasureWpm;
            _lastMeasureWpm = wpm;
            if (believed)
            {
                _senderWpm = wpm;
                _secondsSinceSpeed = 0;
                double chosen = ChooseSlowDown(_slowDown, _senderWpm, _fastWpm);
                if (chosen != _slowDown) ChangeSlowDown(chosen, pitchHz);
            }
        }
        // After 8 s without a believed reading the speed is forgotten and the audio returns to
        // normal speed.
        if (_secondsSinceSpeed > UnknownSpeedResetSeconds)
        {
            _senderWpm = 0;
            _secondsSinceSpeed = 0;
            if (_slowDown != 1.0) ChangeSlowDown(1.0, pitchHz);
        }
    }

    /// <summary>
    /// What is buffered at the old factor is flushed first, since its samples and pitch only fit
    /// that factor; the decimator is rebuilt at the new factor on the next piece.
    /// </summary>
    void ChangeSlowDown(double slowDown, double pitchHz)
    {
        Flush(pitchHz);
        _slowDown = slowDown;
        _decimator = null;
    }

    /// <summary>
    /// Queues the 4 s window, keeping only output from _keptUpTo to the newest audio minus the
    /// lookahead, in slowed stream seconds. With a 1 s lookahead, the first job comes at 1.5 s of
    /// audio and keeps everything up to 0.5 s; each later 0.5 s step keeps the next 0.5 s. A last
    /// job keeps to the end. RealSeconds is the newly kept span in real time, for cost accounting.
    /// </summary>
    void EnqueueLowDelay(double modelPitch, bool last)
    {
        double total = _fastTotal / 4000.0;
        double from = total - _recent.Count / 4000.0;
        double to = last ? double.PositiveInfinity : total - _lookahead;
        if (!last && to <= _keptUpTo) return;  // not a full hop of new audio yet
        var job = new Job(_recent.ToArray(), modelPitch, _firstWindow, last,
                          slowDown: _slowDown, startSeconds: from,
                          followStations: FollowStations, hamSense: HamSense)
        {
            KeepFrom = _firstWindow ? double.NegativeInfinity : _keptUpTo,
            KeepTo = to,
            RealSeconds = (last ? Math.Max(0, total - _keptUpTo) : to - _keptUpTo)
                          / _slowDown,
        };
        Enqueue(job);
        _firstWindow = false;
        if (!last) _keptUpTo = to;
    }

    /// <summary>
    /// Ends the current stream: sends what is buffered as a last job if it holds enough new audio,
    /// then resets. A second call, or one before any audio, does nothing.
    /// </summary>
    public void Flush(double pitchHz)
    {
        if (_flushed) return;
        if (LowDelay)
        {
            // A last low-delay job needs at least 0.5 s in the window.
            if (_recent.Count >= 2000) EnqueueLowDelay(pitchHz / _slowDown, last: true);
            Reset();
            return;
        }
        int minimum = (int)(MinimumFinalSeconds * 4000);
        // After a full window, the first 1.5 s of the carried 3 s were already kept by the
        // previous window, so 0.5 s beyond those is needed: 6000 + 2000 samples.
        int old = _firstWindow ? 0 : 6000;
        if (_buffered - old >= minimum)
            Enqueue(new Job(_buffer.AsSpan(0, _buffered).ToArray(), pitchHz / _slowDown, _firstWindow,
                            last: true, slowDown: _slowDown, startSeconds: _windowStartSeconds,
                            followStations: FollowStations, hamSense: HamSense));
        Reset();
    }

    /// <summary>
    /// Clears buffering, speed readings and the window clock, but keeps the slow-down factor,
    /// sender speed and lookahead; station state is cleared by a ResetCtc job so that windows
    /// already queued are decoded first.
    /// </summary>
    public void Reset()
    {
        _decimator = null;
        _speed.Reset();
        _windowStartSeconds = 0; _lastMeasureWpm = 0;
        _buffered = 0;
        _recent.Clear(); _fastTotal = _sinceStep = 0; _keptUpTo = 0;
        _firstWindow = true;
        _flushed = true;
        Enqueue(Job.ResetCtc);
    }

    /// <summary>
    /// Drains everything the worker has queued since the last call into one string, or returns an
    /// empty one.
    /// </summary>
    public string TakeText()
    {
        if (_output.IsEmpty) return "";
        var sb = new StringBuilder();
        while (_output.TryDequeue(out string? s)) sb.Append(s);
        return sb.ToString();
    }

    /// <summary>
    /// Decodes a whole recording on the calling thread, loading the model if needed, without
    /// touching the streaming state or following stations. The audio is resampled as if its rate
    /// were rate / slowDown, then cut into 10 s windows 7 s apart whose outputs Run trims so they
    /// meet exactly.
    /// </summary>
    public string DecodeClip(ReadOnlySpan<float> audio, int rate, double pitchHz, double slowDown = 1.0,
                             bool hamSense = false)
    {
        EnsureSession();
        var x = NeuralCwFeatures.Resample(audio, rate / slowDown);
        pitchHz /= slowDown;
        int total = x.Length;
        const int step = Window4k;
        const int edge = 6000;
        var greedy = new NeuralCwFeatures.GreedyCtc();
        var search = hamSense ? new HamSenseCtc(null, new HamSenseCtc.History()) : null;
        var text = new StringBuilder();
        for (int start = 0; ; start += step - 2 * edge)
        {
            int count = Math.Min(Window4k, Math.Max(0, total - start));
            bool last = start + Window4k >= total;  // at end of audio: flush whatever remains
            var features = NeuralCwFeatures.Compute(x.AsSpan(start, count), pitchHz, out int frames);
            var piece = Run(features, frames, start / 4000.0, first: start == 0, last,
                            out bool ran);
            // With no model, or under 4 frames, decoding stops with what it already has.
            if (!ran) break;
            if (search is not null)
            {
                foreach (var (_, c) in search.Push(piece.LogProbs, piece.Frames,
                    piece.FirstTime, OutputHopSeconds, last)) text.Append(c);
            }
            else text.Append(greedy.Push(piece.LogProbs, piece.Frames));
            if (last) break;
        }
        // Runs of spaces collapse to one, and leading and trailing spaces go.
        return string.Join(' ', text.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }


    /// <summary>
    /// Inline decoders run the job at once; otherwise a job after Dispose is dropped, including one
    /// racing CompleteAdding that throws.
    /// </summary>
    private void Enqueue(Job job)
    {
        if (_inline) { Execute(job); return; }
        var q = _jobs;
        if (q is null || q.IsAddingCompleted) return;
        try
        {
            q.Add(job);
        }
        catch (InvalidOperationException) { }
    }
    /// <summary>
    /// A job that throws marks the model as failed but the loop carries on; it ends when Dispose
    /// completes adding, or quietly if the queue is disposed under it.
    /// </summary>
    private void Work()
    {
        try
        {
            foreach (var job in _jobs.GetConsumingEnumerable())
            {
                try { Execute(job); }
                catch (Exception) { _ready = false; _status = "MODEL ERROR"; }
            }
        }
        catch (ObjectDisposedException) { }
    }
    /// <summary>
    /// The two sentinel jobs are recognised by reference. Any other job is a window: the model
    /// reloads if its file changed, the window is decoded and the time spent is booked against the
    /// real seconds of audio it newly covered.
    /// </summary>
    private void Execute(Job job)
    {
        if (ReferenceEquals(job, Job.Load)) { EnsureSession(); return; }
        if (ReferenceEquals(job, Job.ResetCtc))
        {
            // A reset ends the text with one space unless it already ends in a space or newline,
            // and forgets all stations.
            char last = _lastChar;
            if (last != '\n' && last != ' ')
            {
                _output.Enqueue(" ");
                _lastChar = ' ';
            }
            _stations.Clear();
            _lastStation = null;
            return;
        }
        EnsureSession();
        long began = Stopwatch.GetTimestamp();
        DecodeWindow(job);
        long spent = Stopwatch.GetTimestamp() - began;
        lock (_sessionLock)
        {
            _workTicks += spent;
            // Without RealSeconds a full window counts its 7 s of new audio and a last one its
            // whole length, both divided by the slow-down: a window at 1.6 counts 4.375 s.
            _workAudioSeconds += job.RealSeconds
                                 ?? (job.Last ? job.Audio.Length / 4000.0
                                              : Step4k / 4000.0) / job.SlowDown;
        }
    }
    /// <summary>
    /// Decodes one window into text. Each station centre, or just offset 0 when not following
    /// stations, gets a model run at its own pitch and is matched to a Station from earlier
    /// windows; timed characters from all stations are then grouped into overs and written in time
    /// order, with a newline whenever the station changes.
    /// </summary>
    private void DecodeWindow(Job job)
    {
        var features = NeuralCwFeatures.Compute(job.Audio, job.PitchHz, out int frames);
        var centres = job.FollowStations
            ? CwStationFinder.FindCentres(features, frames, job.PitchHz)
            : new List<double> { 0 };
        _stationCount = centres.Count;
        var used = new List<Station>();
        var found = new List<(double Time, Station Station, char Character)>();
        // An edge copy can finish further out once the next window is there to
        // confirm the end of its element. Say that once, for the whole window.
        double keepEnd = job.Last ? double.PositiveInfinity
                                  : job.KeepTo ?? (job.StartSeconds + WindowSeconds - EdgeSeconds);
        for (int i = 0; i < centres.Count; i++)
        {
            bool primary = i == 0;
            // The primary slot is taken over whatever its offset; otherwise the first unmatched
            // station within 30 Hz is reused, and failing that a new Station starts with empty
            // decoding state.
            var station = _stations.FirstOrDefault(s =>
                s.Primary == primary && !used.Contains(s)
                && (primary || Math.Abs(s.Offset - centres[i]) <= 30));
            if (station is null)
            {
                station = new Station { Primary = primary };
                _stations.Add(station);
            }
            station.Offset = centres[i];
            used.Add(station);
            double pitch = job.PitchHz + centres[i];
            // Features are recomputed only when the station's pitch falls in a different first bin
            // than the tuned pitch.
            var audio = NeuralCwFeatures.FirstBin(pitch) == NeuralCwFeatures.FirstBin(job.PitchHz)
                        ? features : NeuralCwFeatures.Compute(job.Audio, pitch, out _);
            var piece = Run(audio, frames, job.StartSeconds, job.First, job.Last,
                            out var ran, job.KeepFrom, job.KeepTo);
            // With no model the rest of the window is abandoned and nothing from it is printed.
            if (!ran) return;
            if (job.HamSense)
            {
                // The search is created on a station's first HamSense window and reused after; all
                // stations share the _heard history. Whether alternatives are kept is fixed when
                // the search is made, from whether this job is low-delay.
                station.Search ??= new HamSenseCtc(null, _heard)
                    { KeepAlternatives = job.KeepTo is not null };
                foreach (var (time, c) in station.Search.Push(piece.LogProbs, piece.Frames,
                    piece.FirstTime, OutputHopSeconds, job.Last))
                    found.Add((time, station, c));
                continue;
            }
            // Greedy CTC: a frame's best index is emitted when it is neither blank nor equal to
            // the previous frame's, so E, blank, E gives two E's while E, E gives one.
            for (int f = 0; f < piece.Frames; f++)
            {
                var row = piece.LogProbs.AsSpan(f * 43, 43);
                int bestIndex = 0;
                for (int k = 1; k < row.Length; k++) if (row[k] > row[bestIndex]) bestIndex = k;
                if (bestIndex != 0 && bestIndex != station.Previous)
                    found.Add((piece.FirstTime + f * OutputHopSeconds, station, Alphabet[bestIndex - 1]));
                station.Previous = bestIndex;
            }
        }
        // Stations with a search that are absent from this window get an empty last push,
        // releasing whatever their search still holds.
        var closing = _stations
            .Where(s => !used.Contains(s) && s.Search is not null).ToList();
        foreach (var station in closing)
            foreach (var (time, c) in station.Search!.Push(ReadOnlySpan<float>.Empty,
                0, 0, OutputHopSeconds, last: true))
                found.Add((time, station, c));
        // A frequency not in this window no longer exists, or has moved.
        _stations.RemoveAll(s => !used.Contains(s));
        // A CW over from one station and the next from another are never told apart
        // from pauses inside one, except by the pause. Gaps of a character or so run
        // on, even a long one when that was the sender's. Spaces don't wait.
        var overs = new List<Over>();
        foreach (var station in used.Concat(closing))
        {
            Over? now = null;
            foreach (var e in found.Where(e => e.Station == station).OrderBy(e => e.Time))
            {
                // A new over starts at the first character or after a gap over 2.5 s; it continues
                // the station's earlier output when within 2.5 s of the last character the station
                // emitted, even in an earlier window.
                if (now is null || e.Time - now.End > OverGapSeconds)
                {
                    bool start = e.Time - station.LastEmitted <= OverGapSeconds;
                    // A space never opens an over, except as the station's first character in this
                    // window when it continues earlier text.
                    if (e.Character == ' ' && !(now is null && start)) continue;
                    now = new Over { Station = station, Start = e.Time, End = e.Time,
                                     Continues = start };
                    overs.Add(now);
                }
                now.Text.Append(e.Character);
                now.End = e.Time;
                station.LastEmitted = e.Time;
            }
        }
        // Low-delay jobs carry KeepTo, so their output comes in short slices that need the hold
        // below.
        bool divided = job.KeepTo is not null;
        var line = new StringBuilder();
        foreach (var over in overs.OrderBy(o => o.Start))
        {
            string text = over.Text.ToString();
            double start = over.Start;
            bool extra = over.Continues;
            var station = over.Station;
            if (divided && !station.Primary)
            {
                // An over that does not continue starts the hold afresh.
                if (!extra) { station.Held.Clear(); station.Confirmed = false; }
                // A stretch that might be someone else's signal is held until
                // there is more of it, enough to judge the copy. Once a station
                // has shown itself it goes through at once, to either side of
                // the edge, and anything copied around the edge is held
                // whichever station it is, because the two sides are alike word
                // for word.
                if (!station.Confirmed)
                {
                    if (station.Held.Length == 0) station.HeldFrom = over.Start;
                    start = station.HeldFrom;
                    station.Held.Append(text);
                    // Under three characters other than spaces and newlines, keep holding; when
                    // the third arrives, everything held goes out as one over timed from HeldFrom.
                    if (station.Held.ToString().Count(c => c != '\n' && c != ' ') < StrayCharacters) continue;
                    text = station.Held.ToString();
                    station.Held.Clear();
                    station.Confirmed = true;
                    extra = false;
                }
            }
            else
            {
                // In full windows a short non-primary over is dropped as stray copy unless it
                // continues earlier text or ends within 2.5 s of the window's kept end, where the
                // next window may extend it.
                int sure = text.Count(c => c != ' ');
                if (!station.Primary && !extra && over.End < keepEnd - OverGapSeconds
                    && sure < StrayCharacters) continue;
            }
            // Changing station starts a new line; the same station gets one space before a new
            // over but none when it continues.
            if (_lastStation is not null && !ReferenceEquals(station, _lastStation))
                Write(line, '\n');
            else if (!extra) Write(line, ' ');
            foreach (var c in text) Write(line, c);
            // In low-delay mode, records how old the start of printed copy was when it went out,
            // in real seconds.
            if (divided && !job.Last && text.Any(char.IsLetterOrDigit))
                MaxCopyAgeSeconds = Math.Max(MaxCopyAgeSeconds, (job.KeepTo!.Value - start) / job.SlowDown);
            _lastStation = station;
        }
        if (line.Length > 0) _output.Enqueue(line.ToString());
    }
    /// <summary>
    /// Writes one character, keeping text tidy across calls through _lastChar: no space after a
    /// space or newline, no blank lines, and a newline replaces a trailing space still in this
    /// batch.
    /// </summary>
    void Write(StringBuilder text, char c)
    {
        if (c == ' ' && (_lastChar is '\n' or ' ')) return;
        if (c == '\n' && _lastChar == '\n') return;
        if (c == '\n' && _lastChar == ' ' && text.Length > 0 && text[^1] == ' ')
            text.Length--;
        text.Append(c);
        _lastChar = c;
    }
    private readonly record struct Piece(float[] LogProbs, int Frames, double FirstTime);

    /// <summary>
    /// Runs the model on an even number of 39-value feature frames and returns the log
    /// probabilities whose times fall in the keep range, with the time of the first kept frame. ran
    /// is false only when the model did not produce usable output: fewer than 4 frames, no session,
    /// or wrong output width.
    /// </summary>
    private Piece Run(float[] features, int frames, double startSeconds, bool first, bool last,
                      out bool ran, double? keepFrom = null, double? keepTo = null)
    {
        ran = false;
        // An odd final frame is dropped.
        frames -= frames % 2;
        if (frames < 4) return new Piece(Array.Empty<float>(), 0, 0);
        InferenceSession? session;
        var input = new DenseTensor<float>(features.AsMemory(0, frames * 39),
                                           new[] { 1, 1, frames, 39 });
        IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results;
        // The lock stops the session being swapped or disposed during a run and serialises
        // DecodeClip with the worker.
        lock (_sessionLock)
        {
            session = _session;
            if (session is null) return new Piece(Array.Empty<float>(), 0, 0);
            results = session.Run(new[]
            {
                NamedOnnxValue.CreateFromTensor("features", input)
            });
        }
        using var ownedResults = results;
        var output = results.First(r => r.Name == "log_probs").AsTensor<float>();
        int sampleCount = output.Dimensions[1];
        int width = output.Dimensions[2];
        if (width != 43)
        {
            _status = "MODEL HAS WRONG OUTPUT";
            _ready = false;
            return new Piece(Array.Empty<float>(), 0, 0);
        }
        var all = output.ToArray();
        // Without explicit limits a middle window keeps from 1.5 s after its start to 1.5 s before
        // its end: a window at 7 s keeps frames timed 8.5 up to just under 15.5 s, indices 150 to
        // 849.
        double keep = keepFrom ?? (first ? startSeconds : startSeconds + EdgeSeconds);
        double keepEnd = keepTo ?? (last ? double.PositiveInfinity : startSeconds + WindowSeconds - EdgeSeconds);
        int first4 = -1;
        int end = -1;
        for (int s = 0; s < sampleCount; s++)
        {
            double when = startSeconds + s * OutputHopSeconds;
            if (when < keep || when >= keepEnd) continue;
            if (first4 < 0) first4 = s;
            end = s + 1;
        }
        // The model did run, so an empty kept range still counts as decoded.
        ran = true;
        if (first4 < 0) return new Piece(Array.Empty<float>(), 0, 0);
        var kept = new float[(end - first4) * width];
        Array.Copy(all, first4 * width, kept, 0, kept.Length);
        return new Piece(kept, end - first4, startSeconds + first4 * OutputHopSeconds);
    }
    /// <summary>
    /// Loads the model, or reloads it when the file's write time changed, keeping the old session
    /// until the new one is checked for a features input and a log_probs output. A missing file
    /// drops the session; a load failure keeps any session already loaded.
    /// </summary>
    private void EnsureSession()
    {
        string path = _modelPath;
        DateTime writeUtc;
        try
        {
            if (!File.Exists(path))
            {
                lock (_sessionLock) { _session?.Dispose(); _session = null; }
                _ready = false;
                _status = "NO MODEL FILE";
                _loadedWriteUtc = default;
                return;
            }
            writeUtc = File.GetLastWriteTimeUtc(path);
        }
        catch (Exception)
        {
            _ready = false;
            _status = "NO MODEL FILE";
            return;
        }
        if (_session is not null && writeUtc == _loadedWriteUtc) return;
        try
        {
            // Single thread: this runs alongside the radio and the phone bridge
            // on a PC that is not much faster than a Pi, and the model is small
            // enough that extra threads buy more contention than speed.
            using var options = new SessionOptions
            {
                IntraOpNumThreads = 1,
                InterOpNumThreads = 1,
                ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            };
            var session = new InferenceSession(path, options);
            if (!session.InputMetadata.ContainsKey("features")
                || !session.OutputMetadata.ContainsKey("log_probs"))
            {
                session.Dispose();
                _ready = false;
                _status = "NOT A CW MODEL";
                return;
            }
            lock (_sessionLock) { _session?.Dispose(); _session = session; }
            _loadedWriteUtc = writeUtc;
            _ready = true;
            _status = "READY";
        }
        catch (Exception)
        {
            _ready = _session is not null;
            if (!_ready) _status = "MODEL WON'T LOAD";
        }
    }
    /// <summary>
    /// Stops accepting jobs and waits up to 2 s for the worker, then disposes the session under the
    /// lock so a decode in progress completes first.
    /// </summary>
    public void Dispose()
    {
        _jobs?.CompleteAdding();
        _worker?.Join(2000);
        lock (_sessionLock) { _session?.Dispose(); _session = null; }
        _jobs?.Dispose();
    }
    /// <summary>
    /// One unit of work for the worker: 4 kHz audio with its pitch, position and the settings in
    /// force when it was queued, so later setting changes do not affect it.
    /// </summary>
    private sealed class Job
    {
        /// <summary>
        /// Two sentinel jobs with no audio, told apart from windows and from each other only by
        /// reference.
        /// </summary>
        public static readonly Job Load = new(Array.Empty<float>(), 0, false, false);
        public static readonly Job ResetCtc = new(Array.Empty<float>(), 0, false, false);
        public Job(float[] audio4k, double pitchHz, bool first, bool last, double slowDown = 1.0, double startSeconds = 0, bool followStations = false, bool hamSense = false)
        { Audio = audio4k; PitchHz = pitchHz; First = first; Last = last; SlowDown = slowDown; StartSeconds = startSeconds; FollowStations = followStations; HamSense = hamSense; }
        public double StartSeconds { get; }
        public double? KeepFrom { get; init; }
        public double? KeepTo { get; init; }
        public double? RealSeconds { get; init; }
        public bool FollowStations { get; }
        public bool HamSense { get; }
        public double SlowDown { get; }
        public float[] Audio { get; }
        public double PitchHz { get; }
        public bool First { get; }
        public bool Last { get; }
    }
}
