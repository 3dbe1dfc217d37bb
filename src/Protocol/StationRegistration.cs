namespace FT710Remote.Protocol;

/// <summary>
/// A station opens its room on the relay or the direct host. StationId is given when saved
/// computers may rejoin it by that id.
/// </summary>
public sealed record StationRegistration(string? StationId, string StationName);
