using System;
using System.IO;

namespace FT710Remote.Infrastructure;

/// <summary>
/// Logs the stages of the receive-to-TX visual switch to a plain file, in dev builds only
/// (<c>BuildFlavor.IsDev</c>); silent in every other build.
/// </summary>
internal static class TxVisualTrace
{
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "tx-visual.log");

    private static readonly object Gate = new();

    public static void Log(string stage, bool transmitting, string? detail = null)
    {
        // Checked first, so builds other than dev never format a line or touch the file.
        if (!BuildFlavor.IsDev)
        {
            return;
        }
        try
        {
            // Several threads may log at once; the lock keeps each appended line whole.
            lock (Gate)
            {
                File.AppendAllText(
                    LogPath,
                    $"{DateTime.Now:HH:mm:ss.fff} {stage,-6} {(transmitting ? "TX" : "RX")}{(detail is null ? "" : " " + detail)}{Environment.NewLine}");
            }
        }
        catch
        {
            // Diagnostic trace only - never allowed to break the switch itself.
        }
    }
}
