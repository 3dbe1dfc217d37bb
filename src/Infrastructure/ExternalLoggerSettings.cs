using System.IO;
using System.Text.Json;

namespace FT710Remote.Infrastructure;

/// <summary>
/// How the console works with a logging or contest program on this PC: whether the function keys
/// send the PC CW memories, and whether the logbook's callsign is sent to Log4OM, on which UDP port.
/// </summary>
public sealed record ExternalLoggerSettings(
    bool FunctionKeysSendCwMemories = false,
    bool SendCallsignToLog4om = false,
    int Log4omPort = 2241)
{
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "external-logger.json");

    public static ExternalLoggerSettings Load(string path)
    {
        // A missing, unreadable or null file, or a port outside 1-65535, gives the defaults.
        try
        {
            return JsonSerializer.Deserialize<ExternalLoggerSettings>(File.ReadAllText(path)) is { Log4omPort: >= 1 and <= 65535 } settings
                ? settings : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
