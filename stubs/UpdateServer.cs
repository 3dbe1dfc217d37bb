// Stands in for the release host UpdateService asks (updates.example; CONSOLE710_UPDATE_URL
// points the program here): GET /version.json answers the manifest of Data/updates/release.json
// with the size and SHA-256 of its installer file worked out on each request, and GET
// /downloads/FILE serves that installer.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace FT710Remote.Stubs;

public sealed class UpdateServer(int port = 0) : HttpStandIn(port)
{
    private sealed record Release(string Version, string File, string Installer, string Released, string Notes);

    protected override Reply Respond(HttpListenerRequest request, byte[] body)
    {
        var url = request.Url!;
        var release = JsonSerializer.Deserialize<Release>(File.ReadAllText(DataPath("updates/release.json")), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        var installer = File.ReadAllBytes(DataPath("updates/" + release.Installer));
        var download = "/downloads/" + release.File;
        if (url.AbsolutePath == "/version.json")
        {
            return new Reply(200, "application/json", JsonSerializer.Serialize(new
            {
                version = release.Version,
                file = release.File,
                size = installer.Length,
                sha256 = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant(),
                url = download,
                released = release.Released,
                notes = release.Notes,
            }));
        }
        return url.AbsolutePath == download
            ? new Reply(200, "application/octet-stream", "") { Bytes = installer }
            : new Reply(404, "text/plain", "not found");
    }
}
