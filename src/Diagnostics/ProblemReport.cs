using System;
using System.IO;

namespace FT710Remote.Diagnostics;

/// <summary>
/// Where problem reports wait until they are sent, and the one uploader that sends them. The
/// uploader is made on first use, which also sends whatever an earlier run left queued.
/// </summary>
public static class ProblemReport
{
    public static string Folder { get; internal set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "ProblemReports");

    private static readonly Lazy<ProblemReportUploader> Shared = new(() =>
    {
        var uploader = new ProblemReportUploader(Folder);
        _ = uploader.SendPendingAsync();
        return uploader;
    });

    public static ProblemReportUploader Uploader => Shared.Value;
}
