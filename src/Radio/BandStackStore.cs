/*
 * Loads and saves the band stack as indented JSON in one file, by default under the local
 * application data folder. Neither call throws on file problems: Load gives an empty stack and
 * Save drops the write.
 */
using System.IO;
using System.Text.Json;

namespace FT710Remote.Radio;

/// <summary>Keeps the band stack as JSON next to the other app data.</summary>
public sealed class BandStackStore
{
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "band-stack.json");

    private readonly string _path;

    public BandStackStore(string? path = null)
    {
        _path = path ?? DefaultPath;
    }

    /// <summary>A missing or unreadable file gives an empty stack.</summary>
    public BandStack Load()
    {
        // A file holding JSON null deserializes to null, which also becomes an empty stack.
        try { return JsonSerializer.Deserialize<BandStack>(File.ReadAllText(_path)) ?? new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Save(BandStack stack)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(stack, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
