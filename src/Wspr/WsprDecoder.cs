using System.Diagnostics;
using System.Globalization;
using System.IO;
using NAudio.Wave;

namespace FT710Remote.Wspr;

/// <summary>
/// Decodes a two-minute WSPR slot with <c>wsprd</c> (from WSJT-X; found beside the program or on
/// PATH): the 12 kHz samples go to it as a 16-bit WAV, the hashed calls as its hash table, and
/// its decodes come back as <see cref="WsprDecoded"/> with the audio frequency in hertz. The
/// hashes it learns are added to <paramref name="hashedCalls"/>.
/// </summary>
public static class WsprDecoder
{
    private const string HashFile = "hashtable.txt";

    public static IReadOnlyList<WsprDecoded> Decode(float[] samples12k, IDictionary<int, string> hashedCalls,
        CancellationToken cancellationToken)
    {
        var program = FindWsprd() ?? throw new InvalidOperationException(
            "wsprd (from WSJT-X) was not found beside the program or on PATH.");
        var folder = Directory.CreateTempSubdirectory("wspr-").FullName;
        try
        {
            // wsprd reads the date and time from a yymmdd_hhmm name; the slot's own time is the
            // caller's business, so a fixed one does.
            var wav = Path.Combine(folder, "000000_0000.wav");
            using (var writer = new WaveFileWriter(wav, new WaveFormat(12000, 16, 1)))
                foreach (var s in samples12k)
                    writer.WriteSample(Math.Clamp(s, -1f, 1f));
            File.WriteAllLines(Path.Combine(folder, HashFile),
                hashedCalls.Select(p => p.Key.ToString(CultureInfo.InvariantCulture) + " " + p.Value));

            // A dial of 0 MHz makes the reported frequency the audio frequency.
            var start = new ProcessStartInfo(program)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = folder,
            };
            foreach (var arg in new[] { "-a", folder, "-f", "0", wav }) start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            using var kill = cancellationToken.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } });
            var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            cancellationToken.ThrowIfCancellationRequested();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"wsprd failed ({process.ExitCode}): {stderr.Result.Trim()}");

            ReadHashes(Path.Combine(folder, HashFile), hashedCalls);
            return output.Split('\n').Select(Parse).OfType<WsprDecoded>().ToList();
        }
        finally
        {
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// One line of wsprd's output, "hhmm snr dt MHz drift message", where the message is
    /// "CALL GRID dBm", "CALL dBm" (a compound call) or "&lt;CALL&gt; GRID6 dBm" (a hashed call,
    /// "&lt;...&gt;" when the hash is unknown).
    /// </summary>
    internal static WsprDecoded? Parse(string line)
    {
        var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (f.Length is not (7 or 8) ||
            !int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var snr) ||
            !double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var dt) ||
            !double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz) ||
            !int.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var drift) ||
            !int.TryParse(f[^1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var dbm))
            return null;
        var call = f[5].Trim('<', '>');
        var grid = f.Length == 8 ? f[6] : "";
        return new WsprDecoded(call, grid, dbm, snr, dt, Math.Round(mhz * 1e6, 1), drift);
    }

    /// <summary>wsprd's table: "hash CALL [GRID]" per line.</summary>
    private static void ReadHashes(string path, IDictionary<int, string> hashedCalls)
    {
        if (!File.Exists(path)) return;
        foreach (var line in File.ReadLines(path))
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var hash))
                hashedCalls[hash] = parts[1];
        }
    }

    private static string? FindWsprd()
    {
        var names = new[] { "wsprd.exe", "wsprd" };
        var folders = new[] { AppContext.BaseDirectory }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        return folders.SelectMany(d => names.Select(n => Path.Combine(d, n))).FirstOrDefault(File.Exists);
    }
}
