using System.IO;
using System.Text.Json;

namespace FT710Remote.Cw;

/// <summary>
/// The external decoder program: a display name, the command and its arguments, in which
/// {rate} becomes the sample rate of the audio it is fed. The decoder monitor reads it from
/// cw-external-decoder.json beside its settings.
/// </summary>
public sealed record ExternalCwDecoderConfig(string Name, string Command, string Arguments)
{
    /// <summary>Null when no program is configured (a missing, bad or commandless file).</summary>
    public static ExternalCwDecoderConfig? Load(string? path)
    {
        try
        {
            if (path == null || !File.Exists(path)) return null;
            var config = JsonSerializer.Deserialize<ExternalCwDecoderConfig>(File.ReadAllText(path));
            return string.IsNullOrWhiteSpace(config?.Command) ? null
                : config with { Name = config.Name ?? "External", Arguments = config.Arguments ?? "" };
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }
}
