namespace FT710Remote.Cat;

/// <summary>
/// The radio as other station programs reach it through the CAT sharing servers.
/// </summary>
public interface IExternalCatEndpoint
{
    string? ExecuteExternalCat(string clientId, string command, bool expectReply,
        int timeoutMs = 600, CancellationToken cancellationToken = default);
    void ReleaseExternalCatClient(string clientId);
    bool TryGetCachedVfoA(TimeSpan maxAge, out long hz);
    bool TryGetCachedMode(TimeSpan maxAge, out string mode);
    bool TryGetCachedPtt(TimeSpan maxAge, out int ptt);
    bool? RadioPowered { get; }
}
