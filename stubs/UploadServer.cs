// Stands in for the upload endpoints the program posts to (reports.example for problem reports,
// usage.example for usage reports; CONSOLE710_REPORT_URL and CONSOLE710_USAGE_URL point the
// program here): a POST to a path listed in Data/uploads.json, no larger than its limit, is
// stored as it came in a file of its own; it answers with the body's SHA-256 and size.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FT710Remote.Stubs;

public sealed class UploadServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, long> _limits;
    private readonly List<string> _stored = [];

    public UploadServer(int port = 0, string? folder = null)
    {
        _limits = JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "uploads.json")))!;
        Folder = folder ?? Directory.CreateTempSubdirectory("uploads").FullName;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseAddress { get; }
    public string Folder { get; }

    /// <summary>The files stored so far, in the order the uploads came.</summary>
    public IReadOnlyList<string> Stored { get { lock (_stored) return _stored.ToArray(); } }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            var path = context.Request.Url!.AbsolutePath;
            var (status, reply) = context.Request.HttpMethod != "POST" ? (405, "POST only")
                : !_limits.TryGetValue(path, out var limit) ? (404, "no such upload")
                : body.Length > limit ? (413, $"larger than {limit} bytes")
                : (200, Store(path, body.ToArray()));
            var bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = status == 200 ? "application/json" : "text/plain";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private string Store(string path, byte[] body)
    {
        string file;
        lock (_stored)
        {
            file = Path.Combine(Folder, $"{_stored.Count + 1:D3}{path.Replace('/', '-')}.bin");
            File.WriteAllBytes(file, body);
            _stored.Add(file);
        }
        return JsonSerializer.Serialize(new { id = Convert.ToHexString(SHA256.HashData(body))[..12].ToLowerInvariant(), bytes = body.Length });
    }

    public void Dispose() => _listener.Close();
}
