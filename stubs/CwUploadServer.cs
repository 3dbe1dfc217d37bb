// Stands in for the CW contribution upload endpoint, whose address the program does not
// name: an HTTP POST to /cw/recordings on 127.0.0.1 of a multipart form with a "metadata" part
// (the contribution's JSON sidecar, schema 710console-cw-contrib/1) and an "audio" part
// (audio.wav, audio/wav, a RIFF WAVE file of at most 20 MiB). Each accepted upload is stored in
// its folder as ID.wav and ID.json and answered 201 {"id":"ID"}, the ID made from the audio's
// SHA-256; anything else is refused with 400 or 413 and a reason.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FT710Remote.Stubs;

public sealed class CwUploadServer : IDisposable
{
    private const long MaxAudioBytes = 20 * 1024 * 1024;
    private readonly HttpListener _listener = new();

    public CwUploadServer(int port = 0, string? folder = null)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        Folder = folder ?? Path.Combine(Path.GetTempPath(), "cw-upload-stand-in");
        Directory.CreateDirectory(Folder);
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public int Port { get; }
    public string Folder { get; }
    public Uri Endpoint => new($"http://127.0.0.1:{Port}/cw/recordings");

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            var (status, answer) = context.Request.HttpMethod == "POST" && context.Request.Url!.AbsolutePath == "/cw/recordings"
                ? Accept(context.Request.ContentType ?? "", body.ToArray())
                : (404, new { error = "no such resource" } as object);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private (int, object) Accept(string contentType, byte[] body)
    {
        var boundary = contentType.Split(';').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("boundary="))?[9..].Trim('"');
        if (!contentType.StartsWith("multipart/form-data") || boundary is null) return (400, new { error = "not a multipart form" });
        var parts = Parts(body, boundary);
        if (!parts.TryGetValue("metadata", out var metadata) || !parts.TryGetValue("audio", out var audio))
            return (400, new { error = "needs the metadata and audio parts" });
        if (!audio.Headers.Contains("filename=audio.wav") || !audio.Headers.Contains("audio/wav"))
            return (400, new { error = "audio must be audio.wav, audio/wav" });
        if (audio.Body.Length > MaxAudioBytes) return (413, new { error = "audio larger than 20 MiB" });
        if (audio.Body.Length < 44 || Encoding.ASCII.GetString(audio.Body, 0, 4) != "RIFF" || Encoding.ASCII.GetString(audio.Body, 8, 4) != "WAVE")
            return (400, new { error = "audio is not a WAV file" });
        try
        {
            using var json = JsonDocument.Parse(metadata.Body);
            if (json.RootElement.GetProperty("schema").GetString() != "710console-cw-contrib/1") return (400, new { error = "unknown metadata schema" });
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return (400, new { error = "metadata is not the contribution sidecar" });
        }
        var id = "cw-" + Convert.ToHexStringLower(SHA256.HashData(audio.Body))[..16];
        File.WriteAllBytes(Path.Combine(Folder, id + ".wav"), audio.Body);
        File.WriteAllBytes(Path.Combine(Folder, id + ".json"), metadata.Body);
        return (201, new { id });
    }

    /// <summary>The form's parts by name: each part's header text and body bytes.</summary>
    private static Dictionary<string, (string Headers, byte[] Body)> Parts(byte[] body, string boundary)
    {
        var parts = new Dictionary<string, (string, byte[])>();
        var marker = Encoding.ASCII.GetBytes("--" + boundary);
        var at = body.AsSpan().IndexOf(marker);
        while (at >= 0)
        {
            var start = at + marker.Length + 2;
            var next = body.AsSpan(start).IndexOf(marker);
            if (next < 0) break;
            var part = body.AsSpan(start, next - 2);
            var split = part.IndexOf("\r\n\r\n"u8);
            if (split < 0) break;
            var headers = Encoding.UTF8.GetString(part[..split]).Replace("\"", "");
            var name = headers.Split(';', '\r', '\n').Select(h => h.Trim()).FirstOrDefault(h => h.StartsWith("name="))?[5..];
            if (name is not null) parts[name] = (headers, part[(split + 4)..].ToArray());
            at = start + next;
        }
        return parts;
    }

    public void Dispose() => _listener.Close();
}
