using System.Diagnostics;
using System.IO;

namespace FT710Remote.Cat;

/// <summary>The baud probe and ID check of a CAT connection, and its log.</summary>
public static class CatConnectionProbe
{
    public const string SupportedId = "0800";

    /// <summary>The rates the radio's CAT port can be set to, fastest first.</summary>
    public static IReadOnlyList<int> SupportedBaudRates { get; } = [38400, 19200, 9600, 4800];

    internal static string LogPath { get; set; } = Path.Combine(Path.GetTempPath(), "ft710_cat_connection.log");

    /// <summary>The configured rate first, then the others fastest first.</summary>
    public static IEnumerable<int> ProbeOrder(int configuredBaud) =>
        SupportedBaudRates.Contains(configuredBaud)
            ? SupportedBaudRates.Where(rate => rate != configuredBaud).Prepend(configuredBaud)
            : SupportedBaudRates;

    /// <summary>True for an FT-710 answer to ID; ("ID0800;").</summary>
    public static bool TryValidateId(string? reply, out string radioId)
    {
        radioId = reply is { Length: 7 } && reply.StartsWith("ID", StringComparison.Ordinal) && reply[6] == ';'
            ? reply[2..6]
            : "";
        return radioId == SupportedId;
    }

    public static void Log(string message)
    {
        var line = $"{DateTime.Now:O} {message}";
        Trace.WriteLine("[CAT] " + line);
        try { File.AppendAllText(LogPath, line + Environment.NewLine); }
        catch { /* the log must never affect the connection */ }
    }
}
