namespace FT710Remote.Protocol;

/// <summary>The station's answer to a command that carried an id; Data holds a JSON reply for data reads.</summary>
public sealed record CommandResultMessage(bool Success, string? Error = null, string? Data = null);
