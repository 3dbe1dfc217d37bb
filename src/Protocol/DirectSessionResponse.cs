namespace FT710Remote.Protocol;

/// <summary>
/// A direct host's answer to pairing or signing in: the client's id and, on pairing, the
/// credential it signs in with from then on; the station; the session's token for the media legs.
/// </summary>
public sealed record DirectSessionResponse(string ClientId, string PersistentCredential, string StationName,
    string StationId, string SessionToken);
