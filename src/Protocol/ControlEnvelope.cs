using System.Text.Json;

namespace FT710Remote.Protocol;

/// <summary>
/// One message on the control socket: its type (radio.command, transmit.status, session.paired …),
/// an id (a command id, the lease id of transmit messages and heartbeats, or 0 when no reply is
/// wanted) and its payload as JSON.
/// </summary>
public sealed record ControlEnvelope(string Type, long Id, JsonElement? Payload)
{
    public static ControlEnvelope Create(string type, object payload, long id = 0) =>
        new(type, id, JsonSerializer.SerializeToElement(payload, payload.GetType(), ProtocolJson.Options));

    /// <summary>The payload as <typeparamref name="T"/>, or default when it is missing or of another shape.</summary>
    public T? Read<T>()
    {
        if (Payload is not { ValueKind: not JsonValueKind.Null and not JsonValueKind.Undefined } payload) return default;
        try { return payload.Deserialize<T>(ProtocolJson.Options); }
        catch (JsonException) { return default; }
    }
}
