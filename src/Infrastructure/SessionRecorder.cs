using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace FT710Remote.Infrastructure;

/// <summary>
/// A running record of this session (session.log) and a state file saying whether it is still
/// running, closed cleanly or hit an error. The next start reads the state: a run that never
/// reached EndClean was not closed normally, and its log is kept as previous-session.log, with
/// Windows' own record of the stop (unexpected shutdowns, application crashes and hangs since
/// it started) beside it.
/// </summary>
public static class SessionRecorder
{
    private static readonly object Gate = new();

    /// <summary>The settings folder; crash.log is written here too.</summary>
    public static string Folder { get; internal set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote");

    public static string LogPath => Path.Combine(Folder, "session.log");
    public static string PreviousLogPath => Path.Combine(Folder, "previous-session.log");
    public static string EvidencePath => Path.Combine(Folder, "previous-session-windows-events.txt");
    private static string StatePath => Path.Combine(Folder, "session-state.json");

    private static State? _current;

    /// <summary>
    /// Starts this session's record and says how the previous one ended: null when it closed
    /// normally (or there was none), otherwise what is known about the stop.
    /// </summary>
    public static UncleanShutdown? Begin(string version)
    {
        UncleanShutdown? previous = null;
        try
        {
            Directory.CreateDirectory(Folder);
            var last = File.Exists(StatePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) : null;
            if (File.Exists(LogPath))
            {
                File.Move(LogPath, PreviousLogPath, overwrite: true);
            }
            File.Delete(EvidencePath);
            if (last is { Clean: false })
            {
                var evidence = WindowsRecord(last.StartedUtc);
                if (evidence.Length > 0)
                {
                    File.WriteAllText(EvidencePath, evidence);
                }
                previous = Judge(last, evidence);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // No record of the last run to go on: nothing is offered.
        }
        var current = new State(version, DateTime.UtcNow, Environment.ProcessId, false, null);
        lock (Gate)
        {
            _current = current;
            SaveState();
        }
        Write($"710 Console {version} started {current.StartedUtc:u}, process {current.ProcessId}");
        if (previous is not null)
        {
            Log($"previous run (started {previous.StartedUtc:u}) did not close normally: {previous.Headline}");
        }
        return previous;
    }

    public static void Log(string message) => Write($"{DateTime.UtcNow:HH:mm:ss.fff} {message}");

    /// <summary>Records an unhandled error; the first one becomes the session's headline.</summary>
    public static void MarkAppError(Exception exception)
    {
        Log("APP ERROR " + exception);
        lock (Gate)
        {
            if (_current is { Error: null })
            {
                _current = _current with { Error = $"{exception.GetType().Name}: {exception.Message}" };
                SaveState();
            }
        }
    }

    public static void EndClean()
    {
        Log("closed normally");
        lock (Gate)
        {
            if (_current is not null)
            {
                _current = _current with { Clean = true };
                SaveState();
            }
        }
    }

    /// <summary>
    /// The program's own error comes first; then what Windows recorded. When Windows itself went
    /// down (Kernel-Power 41, EventLog 6008) the program is not to blame, so no report is asked
    /// for; any other unexplained stop (killed, crashed outside managed code) is.
    /// </summary>
    private static UncleanShutdown Judge(State last, string evidence)
    {
        if (last.Error is not null)
        {
            return new UncleanShutdown(last.StartedUtc, "710 Console stopped after an error (" + last.Error + ")", true);
        }
        if (evidence.Contains("Event ID: 41\n") || evidence.Contains("Event ID: 6008\n"))
        {
            return new UncleanShutdown(last.StartedUtc, "Windows shut down unexpectedly", false);
        }
        if (evidence.Contains("Event ID: 1002\n"))
        {
            return new UncleanShutdown(last.StartedUtc, "710 Console stopped responding and Windows closed it", true);
        }
        return evidence.Length > 0
            ? new UncleanShutdown(last.StartedUtc, "710 Console crashed", true)
            : new UncleanShutdown(last.StartedUtc, "710 Console stopped without closing", true);
    }

    /// <summary>
    /// Windows' event logs since the run started, through wevtutil: System's unexpected
    /// shutdowns, and Application's crash (1000, 1026) and hang (1002) events that name this
    /// program. Empty where there is no event log to ask.
    /// </summary>
    private static string WindowsRecord(DateTime sinceUtc)
    {
        var since = $"TimeCreated[@SystemTime>='{sinceUtc:yyyy-MM-ddTHH:mm:ss}.000Z']";
        var text = new StringBuilder();
        var program = Process.GetCurrentProcess().ProcessName;
        foreach (var (log, ids) in new[] { ("System", "EventID=41 or EventID=6008"), ("Application", "EventID=1000 or EventID=1002 or EventID=1026") })
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo("wevtutil",
                    $"qe {log} /q:\"*[System[{since} and ({ids})]]\" /f:text /c:20")
                { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true })!;
                var output = process.StandardOutput.ReadToEnd().Replace("\r\n", "\n");
                process.WaitForExit();
                foreach (var record in output.Split("Event[", StringSplitOptions.RemoveEmptyEntries))
                {
                    if (log == "System" || record.Contains(program, StringComparison.OrdinalIgnoreCase))
                    {
                        text.Append("Event[").Append(record);
                    }
                }
            }
            catch (Win32Exception)
            {
                // No wevtutil: not Windows.
            }
        }
        return text.ToString();
    }

    private static void SaveState()
    {
        try
        {
            File.WriteAllText(StatePath, JsonSerializer.Serialize(_current));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void Write(string line)
    {
        lock (Gate)
        {
            try
            {
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private sealed record State(string Version, DateTime StartedUtc, int ProcessId, bool Clean, string? Error);
}
