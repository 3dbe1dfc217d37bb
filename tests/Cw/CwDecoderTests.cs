/*
 * Feeds synthetic CW audio into the decoder view model's RX source in 10 ms blocks and polls it as
 * the UI does. It checks the classic, neural and external decoders' text, the daily decode log and
 * the status strings. It also covers pitch lock on silence, speed estimation and callsign picking.
 * Settings, models and logs live in a per-instance temporary folder; Python scripts beside the
 * test binary build the models and act as the external decoder.
 */
using System.Diagnostics;
using FT710Remote.Audio;
using FT710Remote.Cw;
using FT710Remote.ViewModels;

namespace FT710Remote.Tests.Cw;

public sealed class CwDecoderTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("cw-decoder-").FullName;
    private readonly AudioVisualSource _rx = new();
    /// <summary>
    /// Handed to the view model as the transmit state; the tests set it true before waiting for the
    /// final text.
    /// </summary>
    private bool _transmitting;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void ClassicDecoderCopiesAToneFromTheRxAudioToTextAndItsDailyLog()
    {
        using var decoder = Decoder("""{"Version":2,"Decoder":"Classic"}""");
        Feed(decoder, CwAudio.Tone("CQ DE K1ABC", 20, 48_000, 600));

        Assert.Equal("CQ DE K1ABC", decoder.Text.Trim());
        var log = File.ReadAllText(Directory.GetFiles(Path.Combine(_folder, "decodes")).Single());
        // The log header ends with the frequency from the view model's delegate, 7,030,000 Hz
        // written as 7030.00 kHz.
        Assert.Contains("Z 7030.00 kHz]\nCQ DE K1ABC", log);
    }

    [Fact]
    public void NeuralDecoderRunsTheModelItIsGivenAndRefusesOthers()
    {
        var model = Path.Combine(_folder, "cw-model.onnx");
        Python("make_cw_model.py", model);
        // The model path goes through the JSON serializer, so backslashes and quotes in it stay
        // valid JSON.
        using (var decoder = Decoder($$"""{"Version":2,"Decoder":"Neural","ModelPath":{{System.Text.Json.JsonSerializer.Serialize(model)}}}"""))
        {
            // The small model reads every keyed element as an E: T E S T is six of them.
            Feed(decoder, CwAudio.Tone("TEST", 15, 48_000, 600));
            _transmitting = true;
            // Await keeps polling until the six letters appear or 20 s pass.
            Assert.Equal("EEEEEE", Await(decoder, () => decoder.Text.Trim().Length >= 6).Text.Trim());
            Assert.Contains("READY", decoder.CompareRightHeader);
        }

        var other = Path.Combine(_folder, "other.onnx");
        // Built with the "probs" argument, the script makes a model the decoder does not accept.
        Python("make_cw_model.py", other, "probs");
        using var wrong = new NeuralCwDecoder(other, runInline: true);
        Assert.Equal("NOT A CW MODEL", wrong.Status);
        using var missing = new NeuralCwDecoder(Path.Combine(_folder, "none.onnx"), runInline: true);
        Assert.Equal("NO MODEL FILE", missing.Status);
    }

    [Fact]
    public void ExternalDecoderIsFedTheRxAudioOverItsPipeAndFlushedAtTransmit()
    {
        File.WriteAllText(Path.Combine(_folder, "cw-external-decoder.json"), System.Text.Json.JsonSerializer.Serialize(
            new ExternalCwDecoderConfig("Test decoder", Python3, $"\"{Script("external_cw_decoder.py")}\" {{rate}}")));
        using var decoder = Decoder("""{"Version":2,"Decoder":"External"}""");
        Assert.Equal("Test decoder", decoder.DecoderOptions[decoder.DecoderIndex]);

        var audio = CwAudio.Tone("E", 20, 48_000, 600, 0.5, 0.5);
        Feed(decoder, audio);
        _transmitting = true;
        Await(decoder, () => decoder.Text.Length > 0);
        // The script answers with the number of samples it got, so the whole tone reached it
        // through the pipe: 0.5 s lead, the dit, and 0.5 s tail.
        Assert.Equal($"{audio.Length} samples at 48000 Hz, peak 0.50", decoder.Text.Trim());
    }

    [Fact]
    public void DigitalSilenceFindsNoToneToLockOnto()
    {
        var decoder = new CwDecoder();
        // Three seconds of exact zeros at 48 kHz.
        decoder.Process(new float[48_000 * 3]);
        Assert.Equal(CwPitchLock.NoSignal, decoder.PitchLock);
    }

    [Fact]
    public void SpeedIsEstimatedFromTheShortMarks()
    {
        var speed = new CwSpeedEstimate();
        // Generated at the neural feature rate; 25 WPM must come back within one word per minute.
        var audio = CwAudio.Tone("PARIS PARIS PARIS", 25, NeuralCwFeatures.Rate, 600);
        Assert.True(speed.Add(audio, 600));
        Assert.InRange(speed.Wpm, 24, 26);
    }

    [Theory]
    [InlineData("CQ DE K1ABC K", 8, "K1ABC")]
    [InlineData("TU DL/G4XYZ/P 5NN", 6, "DL/G4XYZ/P")]
    [InlineData("UR 5NN 5NN", 4, null)]
    [InlineData("CQ DE K1ABC K", 5, null)]
    public void ClickedCallsignsAreTakenFromTheDecodedText(string text, int index, string? call) =>
        Assert.Equal(call, DecodedCallsign.At(text, index));

    private CwDecoderViewModel Decoder(string settings)
    {
        var path = Path.Combine(_folder, "cw-decoder.json");
        File.WriteAllText(path, settings);
        // The frequency delegate gives 7,030,000 Hz, the value that appears in the log header.
        return new CwDecoderViewModel(() => _rx, () => 600, () => 20, () => _transmitting,
            Path.Combine(_folder, "decodes"), false, () => 7_030_000, path);
    }

    /// <summary>The RX capture pushes 10 ms blocks; the decoder polls every 100 ms.</summary>
    private void Feed(CwDecoderViewModel decoder, float[] audio)
    {
        decoder.Poll();
        // 480 samples are 10 ms at 48 kHz and 4,800 are ten blocks; the last block is cut to what
        // is left.
        for (var at = 0; at < audio.Length; at += 480)
        {
            _rx.Push(audio[at..Math.Min(audio.Length, at + 480)], Math.Min(480, audio.Length - at), 1, 48_000);
            if (at % 4800 == 0) decoder.Poll();
        }
        decoder.Poll();
    }

    private static CwDecoderViewModel Await(CwDecoderViewModel decoder, Func<bool> done)
    {
        // Polls every 50 ms until the condition holds or 20 s pass; it returns either way, leaving
        // the caller's assert to fail.
        for (var wait = Stopwatch.StartNew(); !done() && wait.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(50)) decoder.Poll();
        return decoder;
    }

    /// <summary>
    /// Uses /usr/bin/python3 when that file exists, else relies on python3 being on the search
    /// path.
    /// </summary>
    private static string Python3 => File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3";

    private static string Script(string name) => Path.Combine(AppContext.BaseDirectory, "Cw", name);

    private static void Python(params string[] args)
    {
        // The first argument names a script in the Cw folder next to the test binary; the rest are
        // passed to it unchanged.
        using var process = Process.Start(new ProcessStartInfo(Python3, [Script(args[0]), .. args[1..]]))!;
        process.WaitForExit();
        // A nonzero exit fails the test before any model it was to build is used.
        Assert.Equal(0, process.ExitCode);
    }
}
