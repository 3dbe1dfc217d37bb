using System.IO;
using System.Text.Json;

namespace FT710Remote.Cw;

/// <summary>
/// The remembered CW view: the tuning step and scope span last used in CW, which a CW band with
/// no tuning of its own opens with.
/// </summary>
public sealed class CwViewSettings
{
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "cw-view.json");

    public long StepHz { get; set; } = 10;
    public int SpanIndex { get; set; } = 3;   // 10 kHz

    public static CwViewSettings Load(string path)
    {
        try { return JsonSerializer.Deserialize<CwViewSettings>(File.ReadAllText(path)) ?? new(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(this));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
