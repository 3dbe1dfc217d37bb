namespace FT710Remote.Remote;

/// <summary>
/// A computer the station lets back in without a code: a direct client, or a remembered relay
/// computer. Only a hash of its secret is kept (base64 SHA-256).
/// </summary>
public sealed record DirectPairedClient(string ClientId, string DeviceName, string SecretHash, DateTimeOffset PairedAt);
