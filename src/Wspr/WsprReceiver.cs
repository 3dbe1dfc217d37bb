using System.IO;
using FT710Remote.Audio;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace FT710Remote.Wspr;

/// <summary>
/// One decoded WSPR signal: who it was from, how strong it was, where it was heard, and --
/// once the grid is resolved -- how far away it is.
/// </summary>
public sealed record WsprDecode(
    DateTime TimeUtc,
    int Snr,
    double Dt,
    long FrequencyHz,
    int Drift,
    string Call,
    string Grid,
    int Dbm)
{
    /// <summary>The amateur band the heard frequency falls in.</summary>
    public string BandName => WsprBands.NameFor(FrequencyHz);

    /// <summary>Decoded grid resolved to coordinates, if valid.</summary>
    public (double Lat, double Lon)? Location => Logbook.MaidenheadLocator.ToCoordinates(Grid);

    /// <summary>Great-circle km from your grid; null until it has been computed.</summary>
    public int? DistanceKm { get; init; }
}

/// <summary>What one 2-minute receive window produced.</summary>
public sealed record WsprSlotResult(
    IReadOnlyList<WsprDecode> Decodes,
    double LevelDbfs,
    string? Error);

/// <summary>
/// Receives one WSPR 2-minute window: records the radio's receive audio up to the end of the
/// window, converts it to 12 kHz mono samples aligned to the slot boundary, and hands it to
/// the decoder.
/// </summary>
public sealed class WsprReceiver
{
    /// <summary>The receive window, measured from the slot boundary.</summary>
    public static readonly TimeSpan RecordLength = TimeSpan.FromSeconds(116);

    internal static string WorkFolder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FT710Remote", "wspr");

    /// <summary>
    /// Read once per slot, so device or cable changes take effect at the next slot boundary.
    /// </summary>
    private readonly Func<(string Device, string PreferredCable)> _radioInput;
    /// <summary>
    /// Loaded lazily on the first decoded slot and kept in memory after that; the file is only read
    /// once per receiver.
    /// </summary>
    private Dictionary<int, string>? _hashedCalls;

    /// <summary>
    /// Creates a receiver. <paramref name="radioInput"/> is read at the start of each slot so
    /// a device or cable change made in settings is picked up between slots.
    /// </summary>
    public WsprReceiver(Func<(string Device, string PreferredCable)> radioInput) => _radioInput = radioInput;

    /// <summary>
    /// Captures the slot that contained <paramref name="slotUtc"/> (the time it started) and
    /// decodes it. <paramref name="dialHz"/> is the USB dial the decode correlates against.
    /// </summary>
    public async Task<WsprSlotResult> ReceiveSlotAsync(DateTime slotUtc, long dialHz, CancellationToken cancellationToken)
    {
        // Returns an error result instead of throwing, so the slot loop keeps running with audio
        // switched off.
        if (AudioHardware.Disabled)
            return new WsprSlotResult(Array.Empty<WsprDecode>(), double.NegativeInfinity,
                "Audio devices are switched off (test run)");
        try
        {
            var (raw, format, capturedUtc) = await RecordAsync(slotUtc, cancellationToken);
            // The slot start minus the capture start gives the offset: capture that began 0.5 s
            // after the boundary gives -0.5 s, padded with 6000 zero samples.
            var (samples, level) = ToMono12k(raw, format, (slotUtc - capturedUtc).TotalSeconds);
            var calls = _hashedCalls ??= LoadHashedCalls();
            var decodes = await Task.Run(() => Decode(samples, dialHz, slotUtc, calls, cancellationToken),
                cancellationToken);
            // Saved after every decoded slot so hashes learned in this slot survive a restart.
            SaveHashedCalls(calls);
            return new WsprSlotResult(decodes, level, null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller can stop; every other failure becomes a slot
            // result with the message.
            throw;
        }
        catch (Exception e)
        {
            return new WsprSlotResult(Array.Empty<WsprDecode>(), double.NegativeInfinity, e.Message);
        }
    }

    /// <summary>
    /// Decodes the slot's samples and places each signal on the air by adding its audio
    /// offset to the dial.
    /// </summary>
    internal static IReadOnlyList<WsprDecode> Decode(float[] samples, long dialHz, DateTime slotUtc,
        IDictionary<int, string> hashedCalls, CancellationToken cancellationToken)
    {
        var decodes = WsprDecoder.Decode(samples, hashedCalls, cancellationToken);
        // Audio offset is rounded to whole hertz and added to the dial: dial 14095600 with 1500.4
        // Hz gives 14097100.
        return decodes.Select(d => new WsprDecode(slotUtc, d.Snr, d.Dt,
            dialHz + (long)Math.Round(d.AudioHz), d.Drift, d.Call, d.Grid, d.Dbm)).ToList();
    }

    /// <summary>Hashed callsigns kept between slots (so stations heard earlier still resolve
    /// hashes).</summary>
    private static string HashFile => Path.Combine(WorkFolder, "hashed-calls.txt");

    private static Dictionary<int, string> LoadHashedCalls()
    {
        var calls = new Dictionary<int, string>();
        try
        {
            foreach (var line in File.ReadLines(HashFile))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Lines must be exactly "hash call", with the hash parsed as an invariant integer
                // and the call passing IsSafeCall; any other line is dropped.
                if (parts.Length == 2 && int.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var hash) &&
                    WsprSpotFeed.IsSafeCall(parts[1]))
                    calls[hash] = parts[1];
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return calls;
    }

    private static void SaveHashedCalls(Dictionary<int, string> calls)
    {
        try
        {
            Directory.CreateDirectory(WorkFolder);
            File.WriteAllLines(HashFile, calls.Select(p =>
                p.Key.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + p.Value));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Records from now until <see cref="RecordLength"/> after the slot boundary, and returns
    /// when the capture started so the converter can align the audio to the slot.
    /// </summary>
    private async Task<(byte[] Raw, WaveFormat Format, DateTime CapturedUtc)> RecordAsync(
        DateTime slotUtc, CancellationToken cancellationToken)
    {
        var (device, preferredCable) = _radioInput();
        using var devices = new MMDeviceEnumerator();
        using var radio = AudioDeviceCatalog.SelectRadio(devices, DataFlow.Capture, device, preferredCable);
        using var capture = new WasapiCapture(radio);
        var raw = new MemoryStream();

        // Continuations run asynchronously so awaiting code never resumes on the capture thread
        // that raised RecordingStopped.
        var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        capture.DataAvailable += (_, e) =>
        {
            // The capture callback thread writes while the final copy reads, so both lock the same
            // stream.
            lock (raw) raw.Write(e.Buffer, 0, e.BytesRecorded);
        };
        capture.RecordingStopped += (_, e) =>
        {
            if (e.Exception is { } error) stopped.TrySetException(error);
            else stopped.TrySetResult();
        };

        // Taken just before recording starts; this is the time the converter aligns the slot
        // against.
        var startedUtc = DateTime.UtcNow;
        capture.StartRecording();
        try
        {
            var remaining = slotUtc + RecordLength - DateTime.UtcNow;
            // If the window has already ended, nothing is awaited and only the audio delivered so
            // far is used.
            if (remaining > TimeSpan.Zero)
                await Task.WhenAny(Task.Delay(remaining, cancellationToken), stopped.Task);
            cancellationToken.ThrowIfCancellationRequested();
            // A device error that stopped the capture early is rethrown here; a clean early stop
            // keeps the partial audio.
            if (stopped.Task.IsFaulted) await stopped.Task;
        }
        finally
        {
            // Stopping must not hide the exception that brought us here, so its own failure is
            // swallowed.
            try { capture.StopRecording(); } catch { }
        }

        byte[] bytes;
        lock (raw) bytes = raw.ToArray();
        // Zero bytes means the device delivered nothing, which is reported instead of decoding
        // silence.
        if (bytes.Length == 0) throw new InvalidOperationException("No audio came from the radio.");
        return (bytes, capture.WaveFormat, startedUtc);
    }

    /// <summary>
    /// Converts captured radio audio to 12 kHz mono float, starting at the slot boundary, and
    /// measures its level. ToSampleProvider normalises whatever the radio reports -- 16-bit
    /// PCM or float -- into floats for free.
    /// </summary>
    internal static (float[] Samples, double LevelDbfs) ToMono12k(byte[] captured, WaveFormat format, double slotOffsetSeconds)
    {
        ISampleProvider source = new RawSourceWaveStream(new MemoryStream(captured), format).ToSampleProvider();
        // Stereo is averaged at half volume per side so the sum cannot exceed full scale.
        if (source.WaveFormat.Channels == 2) source = new StereoToMonoSampleProvider(source)
        {
            LeftVolume = 0.5f,
            RightVolume = 0.5f,
        };
        else if (source.WaveFormat.Channels > 2) throw new InvalidOperationException("Unsupported radio audio channel layout.");
        if (source.WaveFormat.SampleRate != 12000) source = new WdlResamplingSampleProvider(source, 12000);

        // slotOffsetSeconds is negative when the slot time had already passed when recording
        // began: pad the front rather than starting mid-slot.
        var skip = (int)Math.Round(slotOffsetSeconds * 12000);
        // Pre-sized for 116 s at 12 kHz, the receive window.
        var med = new List<float>(12000 * 116);
        // A negative skip pads the front with silence so sample zero matches the slot boundary.
        for (var i = skip; i < 0; i++) med.Add(0);
        double sumSquares = 0;
        long examined = 0, reached = 0;
        var buffer = new float[12000];
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (var i = 0; i < read; i++)
            {
                // The level covers every sample read, including any skipped before the boundary,
                // but not the padding.
                sumSquares += buffer[i] * buffer[i];
                examined++;
                // A positive skip drops audio captured before the boundary.
                if (reached >= skip) med.Add(buffer[i]);
                reached++;
            }
        }
        var level = examined == 0 ? double.NegativeInfinity
            : 10 * Math.Log10(Math.Max(sumSquares / examined, 1e-12));
        return (med.ToArray(), level);
    }
}
