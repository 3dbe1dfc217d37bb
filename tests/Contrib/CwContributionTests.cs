/*
 * Exercises the CW contribution pipeline. The recorder cuts received audio into fixed-length WAV
 * parts with JSON sidecars and notes transmit pauses. The uploader keeps its queue on disk,
 * retries after a failed send, reports progress, and marks items sent or failed against a local
 * upload server. A temporary folder per test instance holds every file and is deleted on dispose.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using FT710Remote.Audio;
using FT710Remote.Cluster;
using FT710Remote.Contrib;
using FT710Remote.Stubs;
using NAudio.Wave;

namespace FT710Remote.Tests.Contrib;

public sealed class CwContributionTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("cw-contribution-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void RecorderWritesPartsWithTheirSidecarAndLeavesOutTransmitAndItsTail()
    {
        var now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        var transmitting = false;
        // The recorder reads transmit state and time through these delegates, so the loop sets
        // both by hand; each part is 30 s long.
        var recorder = new CwContributionRecorder(_folder, "test", () => transmitting, () => now, TimeSpan.FromSeconds(30));
        var parts = new List<CwContributionResult>();
        recorder.Start(Radio(false), "c1-test", "Classic", "");
        // 25 s of receive, 2 s of transmit, 40 s of receive, in 100 ms capture chunks; the view
        // model's 500 ms tick observes the radio and collects finished parts.
        var format = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);
        // 9,600 floats are 4,800 stereo frames at 48 kHz, which is 100 ms of silence per chunk.
        var chunk = MemoryMarshal.AsBytes(new float[9_600].AsSpan()).ToArray();
        for (var tick = 0; tick < 670; tick++)
        {
            // Ticks 250 to 269 are transmit: 2 s starting 25 s in.
            transmitting = tick is >= 250 and < 270;
            recorder.AcceptAudio(new CapturedAudioChunk(chunk, format));
            now += TimeSpan.FromMilliseconds(100);
            // Every fifth chunk ends a 500 ms tick, where the recorder sees the radio and hands
            // over any finished parts.
            if (tick % 5 == 4)
            {
                recorder.Observe(Radio(transmitting), Array.Empty<DxSpot>(), "CQ DE K1ABC");
                parts.AddRange(recorder.TakeCompletedParts());
            }
        }
        // 64.5 s kept: two full parts; the last 4.5 s is too short to keep.
        parts.AddRange(recorder.Stop(Radio(false), Array.Empty<DxSpot>(), "CQ DE K1ABC", "stopped"));

        Assert.Equal(2, parts.Count);
        Assert.All(parts, part => Assert.InRange(part.DurationSeconds, 29.9, 30.1));
        var sidecar = CwContributionMetadata.FromJson(File.ReadAllText(parts[0].MetadataPath))!;
        Assert.Equal(["part_full", "c1-test", "CQ DE K1ABC"], [sidecar.StopReason, sidecar.InstallId, sidecar.DecoderHint.Text]);
        // Seen by the first tick in transmit, ended by the first past the 500 ms tail.
        var pause = Assert.Single(sidecar.TxPauses);
        // The tick at 25.5 s is the first to see transmit, and the last one to see it is at 27.0
        // s. The tail then runs out at 27.5 s.
        Assert.Equal([25.5, 27.5], new[] { pause.StartUtc, pause.EndUtc!.Value }.Select(t => (t - sidecar.StartUtc).TotalSeconds));
        // The offset into the audio is just under 25 s, the receive audio kept before the pause.
        Assert.InRange(pause.AudioOffsetSeconds, 24.9, 25.0);
        // The second part begins after the pause, so its sidecar lists none.
        Assert.Empty(CwContributionMetadata.FromJson(File.ReadAllText(parts[1].MetadataPath))!.TxPauses);
        Assert.Equal(2, Directory.GetFiles(_folder, "*.wav").Length);
    }

    [Fact]
    public void UploaderKeepsItsQueueAcrossARestartAndRetriesUntilTheStandInHasIt()
    {
        var wave = Recording("CW-1.wav", new WaveFormat(8_000, 16, 1));
        // A file named .wav that holds plain text, which the server is to refuse.
        var notWave = Path.Combine(_folder, "CW-2.wav");
        File.WriteAllText(notWave, "not a wave file");
        var queue = Path.Combine(_folder, "queue");
        // The server is made and disposed at once, so its port and endpoint are known but nothing
        // listens, and the first upload fails.
        var port = new CwUploadServer(0, Path.Combine(_folder, "received"));
        port.Dispose();

        // The endpoint is down: the first attempt fails and waits a minute.
        using (var uploader = new CwContributionUploader(queue, port.Endpoint))
        {
            uploader.Enqueue(wave, wave + ".json");
            uploader.Start();
            var item = Until(uploader, i => i.Attempts == 1);
            Assert.Equal(CwUploadState.Pending, item.State);
            // A failed attempt schedules the next about a minute later; the range allows for the
            // time spent since.
            Assert.InRange(item.NextAttemptUtc - DateTime.UtcNow, TimeSpan.FromSeconds(50), TimeSpan.FromSeconds(61));
            Assert.NotEmpty(item.LastError);
        }

        // A new server on the same port, now listening.
        using var server = new CwUploadServer(port.Port, Path.Combine(_folder, "received"));
        using (var restarted = new CwContributionUploader(queue, server.Endpoint))
        {
            // The queue read back from disk still shows the one failed attempt.
            Assert.Equal(1, Assert.Single(restarted.Items).Attempts);
            var whole = new System.Collections.Concurrent.ConcurrentDictionary<string, long>();
            // Keeps each file's byte count once progress reaches its total, to show the whole file
            // went out.
            restarted.Progress += (item, sent, total) => { if (sent == total) whole[item.WavePath] = total; };
            restarted.Start();
            restarted.Enqueue(notWave, wave + ".json");
            // RetryAll sends the waiting item now; otherwise it would wait past the 20 s that
            // Until allows.
            restarted.RetryAll();

            var sent = Until(restarted, i => i.State == CwUploadState.Sent);
            // The server names a file "cw-" plus the first 16 hex digits of its SHA-256.
            var id = "cw-" + Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(wave)))[..16];
            Assert.Equal(id, sent.ServerId);
            Assert.Equal(new FileInfo(wave).Length, whole[wave]);
            Assert.Equal(File.ReadAllBytes(wave), File.ReadAllBytes(Path.Combine(server.Folder, id + ".wav")));
            // The stand-in refuses what is not a WAV file: not retried by itself.
            var refused = Until(restarted, i => i.State == CwUploadState.Failed);
            Assert.Contains("not a WAV file", refused.LastError);
        }
    }

    [Fact]
    public void UploaderOnAnEmptyQueueWaitsForTheNextRecording()
    {
        using var server = new CwUploadServer(0, Path.Combine(_folder, "received"));
        using var uploader = new CwContributionUploader(Path.Combine(_folder, "queue"), server.Endpoint);
        // Started with nothing queued, as the program starts it, and drained again after each send.
        uploader.Start();
        // Each recording must be sent before the next is queued, so the uploader goes from empty
        // to busy and back twice.
        foreach (var name in new[] { "CW-1.wav", "CW-2.wav" })
        {
            var wave = Recording(name, new WaveFormat(8_000, 16, 1));
            uploader.Enqueue(wave, wave + ".json");
            Until(uploader, i => i.WavePath == wave && i.State == CwUploadState.Sent);
        }
    }

    private static CwContributionRadioSnapshot Radio(bool transmitting) =>
        new(true, transmitting, 7_030_000, "CW", 500, 5, 0, 0, 0, 600, "local");

    private string Recording(string name, WaveFormat format)
    {
        var path = Path.Combine(_folder, name);
        // 16,000 zero bytes at 8 kHz, 16-bit mono, are one second of silence.
        using (var writer = new WaveFileWriter(path, format)) writer.Write(new byte[16_000], 0, 16_000);
        // Each recording gets a sidecar with an install id, as the uploader takes a WAV and its
        // JSON together.
        File.WriteAllText(path + ".json", new CwContributionMetadata { InstallId = "c1-test" }.ToJson());
        return path;
    }

    /// <summary>
    /// Polls the queue every 20 ms for up to 20 s and returns the first item that meets the
    /// condition; it throws on timeout.
    /// </summary>
    private static CwUploadItem Until(CwContributionUploader uploader, Func<CwUploadItem, bool> state)
    {
        for (var wait = System.Diagnostics.Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(20))
            if (uploader.Items.FirstOrDefault(state) is { } item) return item;
        throw new TimeoutException("the upload queue did not get there");
    }
}
