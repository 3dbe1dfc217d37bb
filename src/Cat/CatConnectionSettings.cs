using System.IO;
using System.Text.Json;

namespace FT710Remote.Cat;

/// <summary>The CAT link the console last used: its COM port and baud rate.</summary>
public sealed class CatConnectionSettings
{
    internal static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "cat-connection.json");

    public string? Port { get; set; }
    public int Baud { get; set; } = 38400;

    /// <summary>A missing or unreadable file gives no port at the radio's default 38400 baud.</summary>
    public static CatConnectionSettings Load()
    {
        try { return JsonSerializer.Deserialize<CatConnectionSettings>(File.ReadAllText(FilePath)) ?? new(); }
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
