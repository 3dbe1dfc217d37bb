using System.Text.Json;

namespace FT710Remote.Protocol;

/// <summary>A radio command from the client (frequency, mode, cwText …) with its named arguments.</summary>
public sealed record RadioCommandMessage(string Name, Dictionary<string, JsonElement>? Arguments)
{
    /// <summary>The argument <paramref name="key"/> as <typeparamref name="T"/>; the fallback when it is missing, null or of another type.</summary>
    public T Get<T>(string key, T fallback)
    {
        if (Arguments is null || !Arguments.TryGetValue(key, out var value) || value.ValueKind == JsonValueKind.Null)
            return fallback;
        try { return value.Deserialize<T>(ProtocolJson.Options) ?? fallback; }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { return fallback; }
    }
}
