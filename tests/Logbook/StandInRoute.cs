namespace FT710Remote.Tests.Logbook;

/// <summary>Sends each request to the stand-in serving its host, keeping the path and query.</summary>
internal sealed class StandInRoute(Dictionary<string, Uri> hosts) : DelegatingHandler(new HttpClientHandler())
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        var to = hosts[request.RequestUri!.Host];
        request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = to.Scheme, Host = to.Host, Port = to.Port }.Uri;
        return base.SendAsync(request, cancel);
    }
}
