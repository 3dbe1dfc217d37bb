using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Windows;

namespace FT710Remote.Infrastructure;

/// <summary>The update manifest read from version.json on the release host.</summary>
/// <param name="Version">The release's version.</param>
/// <param name="File">The installer's file name, used for the downloaded copy.</param>
/// <param name="Size">The installer's size in bytes — used to show download progress.</param>
/// <param name="Sha256">The installer's SHA-256, checked before the installer is handed back.</param>
/// <param name="Url">Where to fetch the installer from, relative to the release host.</param>
public sealed record UpdateInfo(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("file")] string File,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("released")] string Released,
    [property: JsonPropertyName("notes")] string Notes,
    [property: JsonPropertyName("minimum")] string? Minimum = null);

public static class UpdateService
{
    private const string DefaultSite = "https://updates.example";

    /// <summary>
    /// One shared client. The 10-minute timeout covers the whole installer download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    internal static string SkipPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "skipped-version.txt");

    /// <summary>
    /// The environment variable overrides the host and is reread on every access.
    /// </summary>
    private static Uri Site => new(Environment.GetEnvironmentVariable("CONSOLE710_UPDATE_URL") ?? DefaultSite);
    public static Version CurrentVersion { get; } = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
    public static bool PublicUpdatesEnabled => PublicUpdatesAllowed(BuildFlavor.IsDev);

    /// <summary>Dev builds never use the public installer:
    /// the updater is disabled before any network request is made.</summary>
    public static bool PublicUpdatesAllowed(bool isDevBuild) => !isDevBuild;

    public static Task<UpdateInfo?> CheckAsync(bool ignoreSkipped = false, CancellationToken cancellationToken = default) =>
        CheckAsync(BuildFlavor.IsDev, ignoreSkipped, cancellationToken);

    public static async Task<UpdateInfo?> CheckAsync(
        bool isDevBuild,
        bool ignoreSkipped = false,
        CancellationToken cancellationToken = default)
    {
        // Returns before any network request for dev builds.
        if (!PublicUpdatesAllowed(isDevBuild)) { return null; }
        try
        {
            var info = await Http.GetFromJsonAsync<UpdateInfo>(new Uri(Site, "/version.json"), cancellationToken);
            if (info is null || !Version.TryParse(info.Version, out var offered)) { return null; }
            if (Normalise(offered) <= Normalise(CurrentVersion)) { return null; }
            // Compared against the manifest's raw version text. ignoreSkipped lets a manual check
            // still offer a skipped release.
            if (!ignoreSkipped && ReadSkipped() == info.Version) { return null; }
            return info;
        }
        catch {
            // No connectivity or an unreadable manifest: stay silent.
            return null;
        }
    }

    /// <summary>Returns the downloaded installer's path, or null if it failed or didn't match.</summary>
    public static Task<string?> DownloadAsync(UpdateInfo info, IProgress<double>? progress, CancellationToken cancellationToken) =>
        DownloadAsync(info, progress, cancellationToken, BuildFlavor.IsDev);

    /// <summary>Dev can never fetch the public setup, even if called programmatically.</summary>
    public static async Task<string?> DownloadAsync(
        UpdateInfo info,
        IProgress<double>? progress,
        CancellationToken cancellationToken,
        bool isDevBuild)
    {
        if (!PublicUpdatesAllowed(isDevBuild)) { return null; }
        // Only the last path segment is kept, so the copy always lands directly in the temp
        // folder.
        var fileName = Path.GetFileName(info.File);
        if (string.IsNullOrEmpty(fileName) || fileName is "." or "..") { return null; }
        var path = Path.Combine(Path.GetTempPath(), fileName);
        try
        {
            // ResponseHeadersRead streams the body instead of buffering the whole installer in
            // memory.
            using (var response = await Http.GetAsync(new Uri(Site, info.Url), HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                // Prefers Content-Length, else the manifest size. With neither above 0, no
                // progress is reported.
                var total = response.Content.Headers.ContentLength ?? info.Size;
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var file = File.Create(path);
                var buffer = new byte[81920];
                long written = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    written += read;
                    // Capped at 1 in case more bytes arrive than expected.
                    if (total > 0) { progress?.Report(Math.Min(1, written / (double)total)); }
                }
            }
            // Never hand back an installer whose hash doesn't match the manifest.
            string hash;
            // Runs after the write stream was disposed at the end of the block above, so every
            // byte is on disk.
            await using (var to = File.OpenRead(path))
            {
                hash = Convert.ToHexString(await SHA256.HashDataAsync(to, cancellationToken)).ToLowerInvariant();
            }
            if (!hash.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(path);
                return null;
            }
            return path;
        }
        catch {
            // Any failure, cancellation included, removes the partial or unverified file.
            TryDelete(path);
            return null;
        }
    }

    /// <summary>Remembers a version the user chose to skip.</summary>
    public static void Skip(string version)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SkipPath)!);
            File.WriteAllText(SkipPath, version);
        }
        catch { /* least bad result: the user is asked again next launch */ }
    }

    private static string? ReadSkipped()
    {
        try { return File.Exists(SkipPath) ? File.ReadAllText(SkipPath).Trim() : null; }
        catch { return null; }
    }

    /// <summary>
    /// Version.Build is -1 when absent; it is treated as 0.
    /// </summary>
    private static Version Normalise(Version version) => new(version.Major, version.Minor, Math.Max(0, version.Build));

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) { File.Delete(path); } } catch { }
    }
}
