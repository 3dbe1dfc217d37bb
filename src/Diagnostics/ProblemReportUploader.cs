using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FT710Remote.Contrib;
using FT710Remote.Infrastructure;

namespace FT710Remote.Diagnostics;

/// <summary>
/// Sends problem-report zips in the shape of UploadProfile.ProblemReport, with the install id,
/// the user's note and the version as form fields. A queued report is the zip plus a
/// "report.zip.json" beside it; both are deleted once the server has taken it, and stay for the
/// next try when it hasn't.
/// </summary>
public sealed class ProblemReportUploader
{
    /// <summary>The reporting host is not in the program; CONSOLE710_REPORT_URL names it.</summary>
    private const string DefaultEndpoint = "https://reports.example/problem-report";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    private readonly string _folder;
    private readonly SemaphoreSlim _sending = new(1, 1);

    internal ProblemReportUploader(string folder) => _folder = folder;

    private static Uri Endpoint => new(Environment.GetEnvironmentVariable("CONSOLE710_REPORT_URL") ?? DefaultEndpoint);

    public void Queue(string zipPath, string installId, string note) =>
        File.WriteAllText(zipPath + ".json", JsonSerializer.Serialize(
            new Pending(installId, note, UpdateService.CurrentVersion.ToString(3), DateTime.UtcNow)));

    /// <summary>Sends every queued report in this folder; returns how many are still waiting.</summary>
    public async Task<int> SendPendingAsync(CancellationToken cancellationToken = default)
    {
        await _sending.WaitAsync(cancellationToken);
        try
        {
            int waiting = 0;
            var queued = Directory.Exists(_folder) ? Directory.GetFiles(_folder, "*.zip.json") : [];
            foreach (var sidecar in queued.Order())
            {
                var zip = sidecar[..^".json".Length];
                if (!await SendAsync(zip, sidecar, cancellationToken))
                {
                    waiting++;
                    continue;
                }
                File.Delete(zip);
                File.Delete(sidecar);
            }
            return waiting;
        }
        finally
        {
            _sending.Release();
        }
    }

    private static async Task<bool> SendAsync(string zip, string sidecar, CancellationToken cancellationToken)
    {
        var profile = UploadProfile.ProblemReport;
        try
        {
            var pending = JsonSerializer.Deserialize<Pending>(await File.ReadAllTextAsync(sidecar, cancellationToken))!;
            var bytes = await File.ReadAllBytesAsync(zip, cancellationToken);
            // Larger than the server takes: kept in the folder, where the user can still find it.
            if (bytes.Length > profile.MaxBytes)
            {
                return false;
            }
            var file = new ByteArrayContent(bytes);
            file.Headers.ContentType = new MediaTypeHeaderValue(profile.ContentType);
            using var form = new MultipartFormDataContent
            {
                { new StringContent(pending.InstallId), "install_id" },
                { new StringContent(pending.Note), "note" },
                { new StringContent(pending.Version), "version" },
                { file, profile.FilePart, profile.FileName },
            };
            using var response = await Http.PostAsync(Endpoint, form, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or TaskCanceledException)
        {
            return false;
        }
    }

    private sealed record Pending(string InstallId, string Note, string Version, DateTime QueuedUtc);
}
