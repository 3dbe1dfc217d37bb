namespace FT710Remote.Remote;

/// <summary>A direct host that answered the LAN scan: its address, port, station id and name.</summary>
public sealed record DirectRemoteDiscoveredHost(string Host, int Port, string StationId, string Name);
