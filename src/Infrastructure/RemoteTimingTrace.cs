using System.Diagnostics;
using System.IO;

namespace FT710Remote.Infrastructure;

/// <summary>
/// Timing trace of the remote link and the CAT lane behind it, for finding where latency goes.
/// Off unless the environment variable CONSOLE710_REMOTE_TRACE is "1".
/// </summary>
public static class RemoteTimingTrace
{
    public static bool Enabled { get; } = Environment.GetEnvironmentVariable("CONSOLE710_REMOTE_TRACE") == "1";

    private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "ft710_remote_timing.log");
    private static readonly object Gate = new();
    private static int _lastScopeTransmit = -1;

    /// <summary>Milliseconds on a monotonic clock.</summary>
    public static double Now => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

    public static void Log(string area, string message)
    {
        if (!Enabled) return;
        var line = $"{DateTime.Now:HH:mm:ss.fff} {Now,12:F1} [{area}] {message}";
        Trace.WriteLine(line);
        lock (Gate)
        {
            try { File.AppendAllText(LogPath, line + Environment.NewLine); }
            catch { /* tracing must never affect the radio */ }
        }
    }

    /// <summary>Logs when the scope stream switches between receive and transmit frames.</summary>
    public static void ScopeFrame(bool transmit)
    {
        if (!Enabled) return;
        var now = transmit ? 1 : 0;
        if (Interlocked.Exchange(ref _lastScopeTransmit, now) != now)
            Log("scope", transmit ? "first transmit frame" : "first receive frame");
    }
}
