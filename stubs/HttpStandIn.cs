// Shared by the HTTP stand-in servers: an HttpListener on 127.0.0.1 (a free port when 0 is
// asked for) that hands each request to the server's own Answer, or to its Respond where the
// reply needs more (a Last-Modified time, or 304).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FT710Remote.Stubs;

public abstract class HttpStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    protected HttpStandIn(int port)
    {
        Port = port != 0 ? port : FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public int Port { get; }
    public Uri BaseAddress => new($"http://127.0.0.1:{Port}/");

    protected sealed record Reply(int Status, string ContentType, string Body)
    {
        public DateTimeOffset? LastModified { get; init; }
        /// <summary>A binary body, sent instead of <see cref="Body"/>.</summary>
        public byte[]? Bytes { get; init; }
    }

    /// <summary>The status, content type and body for one request; a server with no routes answers 404.</summary>
    protected virtual (int Status, string ContentType, string Body) Answer(string method, Uri url, string body) =>
        (404, "text/plain", "Not found");

    /// <summary>The whole reply to one request.</summary>
    protected virtual Reply Respond(HttpListenerRequest request, byte[] body)
    {
        var (status, type, text) = Answer(request.HttpMethod, request.Url!, Encoding.UTF8.GetString(body));
        return new Reply(status, type, text);
    }

    /// <summary>The fields of a query or form body; ';' and '&amp;' both separate them.</summary>
    protected static Dictionary<string, string> Fields(string text)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in text.TrimStart('?').Split([';', '&'], StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            if (eq > 0) fields[Uri.UnescapeDataString(pair[..eq].Replace('+', ' '))] = Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
        }
        return fields;
    }

    protected static string DataPath(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            Reply reply;
            try { reply = Respond(context.Request, body.ToArray()); }
            catch (Exception ex) { reply = new Reply(500, "text/plain", ex.Message); }
            var response = context.Response;
            response.StatusCode = reply.Status;
            response.Headers["Date"] = DateTime.UtcNow.ToString("R");
            if (reply.LastModified is { } modified) response.Headers["Last-Modified"] = modified.ToString("R");
            if (reply.Status != 304)
            {
                byte[] bytes = reply.Bytes ?? Encoding.UTF8.GetBytes(reply.Body);
                response.ContentType = reply.ContentType;
                response.ContentLength64 = bytes.Length;
                await response.OutputStream.WriteAsync(bytes);
            }
            response.Close();
        }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
