// Stands in for the upload endpoints the program posts to (reports.example for problem reports,
// usage.example for usage reports; CONSOLE710_REPORT_URL and CONSOLE710_USAGE_URL point the
// program here): a POST to a path listed in Data/uploads.json, no larger than its limit, is
// stored as it came in a file of its own; it answers with the body's SHA-256 and size.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace FT710Remote.Stubs;

public sealed class UploadServer : HttpStandIn
{
    private readonly Dictionary<string, long> _limits;
    private readonly List<string> _stored = [];

    public UploadServer(int port = 0, string? folder = null) : base(port)
    {
        _limits = JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(DataPath("uploads.json")))!;
        Folder = folder ?? Directory.CreateTempSubdirectory("uploads").FullName;
    }

    public string Folder { get; }

    /// <summary>The files stored so far, in the order the uploads came.</summary>
    public IReadOnlyList<string> Stored { get { lock (_stored) return _stored.ToArray(); } }

    protected override Reply Respond(HttpListenerRequest request, byte[] body)
    {
        var path = request.Url!.AbsolutePath;
        return request.HttpMethod != "POST" ? new Reply(405, "text/plain", "POST only")
            : !_limits.TryGetValue(path, out var limit) ? new Reply(404, "text/plain", "no such upload")
            : body.Length > limit ? new Reply(413, "text/plain", $"larger than {limit} bytes")
            : new Reply(200, "application/json", Store(path, body));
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
}
