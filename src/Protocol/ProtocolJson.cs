using System.Text.Json;
using System.Text.Json.Serialization;

namespace FT710Remote.Protocol;

/// <summary>
/// The JSON shape of the remote link: camelCase names, enums as their names, nulls left out. The
/// station, the client, the relay and the direct host all read and write with these options.
/// </summary>
public static class ProtocolJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };
}
