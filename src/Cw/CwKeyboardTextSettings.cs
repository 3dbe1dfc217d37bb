using System.IO;
using System.Text.Json;

namespace FT710Remote.Cw;

/// <summary>The text in the keyboard CW box, kept across restarts.</summary>
public sealed record CwKeyboardTextSettings(string Text = "")
{
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "cw-keyboard-text.json");

    /// <summary>An empty text for a null path or a missing or bad file.</summary>
    public static CwKeyboardTextSettings Load(string? path)
    {
        try
        {
            if (path == null || !File.Exists(path)) return new();
            return JsonSerializer.Deserialize<CwKeyboardTextSettings>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    /// <summary>Nothing is written for a null path.</summary>
    public void Save(string? path)
    {
        if (path == null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(this));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
