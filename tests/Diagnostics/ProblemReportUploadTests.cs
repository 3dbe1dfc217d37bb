/*
 * Queues a diagnostics zip with an id and a description. The first send fails because the report
 * URL points at a stopped server. A second send goes to a live server, and the stored multipart
 * body is searched. The URL is read from an environment variable, which is cleared at the end.
 */
using System.IO.Compression;
using System.Text;
using FT710Remote.Diagnostics;
using FT710Remote.Stubs;

namespace FT710Remote.Tests.Diagnostics;

public class ProblemReportUploadTests
{
    [Fact]
    public async Task AQueuedReportIsKeptWhileTheServerCantBeReachedAndGoesWithTheNextTry()
    {
        var folder = Directory.CreateTempSubdirectory("reports").FullName;
        var zip = Path.Combine(folder, "710Console-diagnostics.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using var writer = new StreamWriter(archive.CreateEntry("report.txt").Open());
            writer.Write("==== RADIO ====");
        }
        var zipBytes = File.ReadAllBytes(zip);
        // The server is started and then disposed, so its address is known but nothing answers
        // there.
        var gone = new UploadServer();
        gone.Dispose();
        Environment.SetEnvironmentVariable("CONSOLE710_REPORT_URL", new Uri(gone.BaseAddress, "problem-report").ToString());

        var uploader = new ProblemReportUploader(folder);
        uploader.Queue(zip, "c1-0123456789abcdef0123456789abcdef", "The scope froze after a band change.");
        // The result is the number still pending, and the zip stays on disk for the next try.
        Assert.Equal(1, await uploader.SendPendingAsync());
        Assert.True(File.Exists(zip));

        using var server = new UploadServer();
        Environment.SetEnvironmentVariable("CONSOLE710_REPORT_URL", new Uri(server.BaseAddress, "problem-report").ToString());
        // A successful send leaves nothing pending and removes the queued files from the folder.
        Assert.Equal(0, await uploader.SendPendingAsync());
        Assert.Empty(Directory.GetFiles(folder));

        // Latin-1 maps each byte to one character, so the binary zip can be searched as text
        // inside the body.
        var received = Encoding.Latin1.GetString(File.ReadAllBytes(server.Stored.Single()));
        Assert.Contains("name=report; filename=report.zip", received);
        Assert.Contains("Content-Type: application/zip", received);
        Assert.Contains(Encoding.Latin1.GetString(zipBytes), received);
        Assert.Contains("c1-0123456789abcdef0123456789abcdef", received);
        Assert.Contains("The scope froze after a band change.", received);
        Environment.SetEnvironmentVariable("CONSOLE710_REPORT_URL", null);
        Directory.Delete(folder, true);
    }
}
