using System.IO;
using System.Text.Json;

namespace FT710Remote.Cw;

/// <summary>Whether the PC sounds a CW sidetone while it keys, and how loud.</summary>
public sealed record CwSidetoneSettings(bool Enabled = true, float Volume = 0.3f)
{
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "cw-sidetone.json");

    /// <summary>Defaults for a null path or a missing or bad file; the volume is kept to 0..1.</summary>
    public static CwSidetoneSettings Load(string? path)
    {
        try
        {
            if (path == null || !File.Exists(path)) return new();
            return JsonSerializer.Deserialize<CwSidetoneSettings>(File.ReadAllText(path)) is { } settings
                ? settings with { Volume = Math.Clamp(settings.Volume, 0f, 1f) } : new();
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
