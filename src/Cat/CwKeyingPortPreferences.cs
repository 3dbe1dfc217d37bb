using System.IO;
using System.Text.Json;

namespace FT710Remote.Cat;

/// <summary>
/// The COM port whose DTR keys CW (the radio's Standard port; "NONE" is an explicit choice of no
/// port, null none made yet) and whether its RTS also keys the transmitter for CW.
/// </summary>
public sealed class CwKeyingPortPreferences
{
    internal static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "cw-keying-port.json");

    public string? Port { get; set; }
    public bool UseRtsForCwPtt { get; set; }

    public static CwKeyingPortPreferences Load()
    {
        try { return JsonSerializer.Deserialize<CwKeyingPortPreferences>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Save()
    {
        try
        {
            // The folder may not exist before the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
