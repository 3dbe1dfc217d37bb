using System.Diagnostics;
using System.IO;

namespace FT710Remote.Infrastructure;

/// <summary>The CW and transmit-filter log, in the temp folder beside the CAT logs.</summary>
public static class CwDiagnostics
{
    private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "ft710_cw.log");
    private static readonly object Gate = new();

    public static void Log(string message)
    {
        var line = $"{DateTime.Now:O} {message}";
        Trace.WriteLine("[CW] " + line);
        lock (Gate)
        {
            try { File.AppendAllText(LogPath, line + Environment.NewLine); }
            catch { /* diagnostics must never affect keying */ }
        }
    }
}
