namespace FT710Remote.Contrib;

/// <summary>
/// The fixed shapes this client is allowed to send. Every destination is a named profile
/// with its own multipart shape and size cap.
/// </summary>
public sealed record UploadProfile(string FilePart, string FileName, string ContentType, long MaxBytes)
{
    /// <summary>Contributed CW WAV clip.</summary>
    public static readonly UploadProfile CwRecording = new("audio", "audio.wav", "audio/wav", 20 * 1024 * 1024);

    /// <summary>Problem-report zip.</summary>
    public static readonly UploadProfile ProblemReport = new("report", "report.zip", "application/zip", 15 * 1024 * 1024);
}
