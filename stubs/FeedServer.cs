// Shared by the stand-ins for the WSPR and propagation web services (WSPRnet, wspr.live, KC2G,
// hamqsl): an HttpListener on 127.0.0.1 (a free port when 0 is asked for) that hands each GET to
// the server's own Answer, which may give a Last-Modified time or answer 304.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FT710Remote.Stubs;

public abstract class FeedServer : IDisposable
{
    protected sealed record Reply(int Status, string ContentType, string Body)
    {
        public DateTimeOffset? LastModified { get; init; }
    }

    private readonly HttpListener _listener = new();

    protected FeedServer(int port)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public int Port { get; }
    public Uri BaseAddress => new($"http://127.0.0.1:{Port}/");

    protected abstract Reply Answer(HttpListenerRequest request);

    protected static string DataPath(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            Reply reply;
            try { reply = Answer(context.Request); }
            catch (Exception ex) { reply = new Reply(500, "text/plain", ex.Message); }
            var response = context.Response;
            response.StatusCode = reply.Status;
            response.Headers["Date"] = DateTime.UtcNow.ToString("R");
            if (reply.LastModified is { } modified) response.Headers["Last-Modified"] = modified.ToString("R");
            var bytes = Encoding.UTF8.GetBytes(reply.Body);
            if (reply.Status != 304)
            {
                response.ContentType = reply.ContentType;
                response.ContentLength64 = bytes.Length;
                await response.OutputStream.WriteAsync(bytes);
            }
            response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
