/*
 * Represents one queued upload that pairs a WAV file with its metadata file and carries its retry
 * bookkeeping. Id gets a fresh GUID for each new instance, but deserialization overwrites it with
 * the stored value.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace FT710Remote.Contrib;

public sealed class CwUploadItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string WavePath { get; set; } = "";
    public string MetadataPath { get; set; } = "";
    public long Bytes { get; set; }
    public DateTime QueuedUtc { get; set; }

    /// <summary>
    /// Stored as the enum member's name rather than its number, so renaming a member breaks reading
    /// items already saved.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CwUploadState State { get; set; }
    public int Attempts { get; set; }
    public DateTime NextAttemptUtc { get; set; }
    public string LastError { get; set; } = "";
    public string ServerId { get; set; } = "";
    public DateTime? SentUtc { get; set; }

    public string Name => Path.GetFileNameWithoutExtension(WavePath);
}
