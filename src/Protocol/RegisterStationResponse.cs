namespace FT710Remote.Protocol;

/// <summary>The relay's answer to a station: the share code to give out, until when, and the station's token.</summary>
public sealed record RegisterStationResponse(string ShareCode, string StationToken, DateTimeOffset ExpiresAt);
