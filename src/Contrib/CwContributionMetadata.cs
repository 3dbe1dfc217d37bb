/*
 * Defines the sidecar JSON document for a contributed recording and its nested records for radio
 * changes, transmit pauses, DX spots and a decoder hint, with each property mapped to a snake_case
 * name by attribute. ToJson and FromJson share one static options instance, which indents output
 * and drops null-valued properties. As a result, nullable fields such as end_utc, vfo_hz or mode
 * are absent from the JSON until set, while non-nullable numbers and flags are always written, as
 * zero or false if never assigned.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FT710Remote.Contrib;

/// <summary>
/// The sidecar JSON written next to each contributed recording. Schema "710console-cw-contrib/1".
/// Field names are part of the wire contract with the server — change them only by adding a
/// new schema version.
/// </summary>
public sealed class CwContributionMetadata
{
    [JsonPropertyName("schema")]      public string Schema { get; set; } = "710console-cw-contrib/1";
    [JsonPropertyName("local_id")]    public string LocalId { get; set; } = "";
    [JsonPropertyName("start_utc")]   public DateTime StartUtc { get; set; }
    /// <summary>
    /// Left null, this field is omitted from the output rather than written as null.
    /// </summary>
    [JsonPropertyName("end_utc")]     public DateTime? EndUtc { get; set; }
    [JsonPropertyName("audio_seconds")] public double AudioSeconds { get; set; }
    [JsonPropertyName("audio_format")] public string AudioFormat { get; set; } = "wav pcm_s16le 8000 Hz mono";
    /// <summary>
    /// Omitted from the JSON when null, so readers must treat a missing key as "not recorded".
    /// </summary>
    [JsonPropertyName("input_sample_rate")] public int? InputSampleRate { get; set; }
    [JsonPropertyName("peak_level")]  public double PeakLevel { get; set; }
    [JsonPropertyName("clipped_samples")] public long ClippedSamples { get; set; }
    [JsonPropertyName("skipped_chunks")]  public long SkippedChunks { get; set; }
    [JsonPropertyName("rx_only")]     public bool RxOnly { get; set; } = true;

    /// <summary>
    /// The lists start empty, so a fresh instance serializes them as [] rather than null. A JSON
    /// input that lacks a key keeps the empty list, because only keys that are present get
    /// assigned.
    /// </summary>
    [JsonPropertyName("radio")]       public List<CwContributionRadioChange> RadioChanges { get; set; } = new();
    [JsonPropertyName("tx_pauses")]   public List<CwContributionPause> TxPauses { get; set; } = new();
    [JsonPropertyName("dx_spots")]    public List<CwContributionSpot> DxSpots { get; set; } = new();
    [JsonPropertyName("decoder_hint")] public CwContributionDecoderHint DecoderHint { get; set; } = new();

    [JsonPropertyName("source")]      public string Source { get; set; } = "local";
    [JsonPropertyName("stop_reason")] public string StopReason { get; set; } = "";
    [JsonPropertyName("app_version")] public string AppVersion { get; set; } = "";
    [JsonPropertyName("install_id")]  public string InstallId { get; set; } = "";
    [JsonPropertyName("session_id")]  public string SessionId { get; set; } = "";
    [JsonPropertyName("part")]        public int Part { get; set; } = 1;

    /// <summary>
    /// One shared options object is used for both directions. System.Text.Json locks options after
    /// first use, so changing this instance later throws instead of altering the output.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);
    /// <summary>
    /// Throws JsonException on malformed input and returns null for the literal null, so callers
    /// must handle both cases.
    /// </summary>
    public static CwContributionMetadata? FromJson(string json)
        => JsonSerializer.Deserialize<CwContributionMetadata>(json, Json);
}

public sealed class CwContributionRadioChange
{
    [JsonPropertyName("utc")]             public DateTime Utc { get; set; }
    [JsonPropertyName("audio_offset_s")]  public double AudioOffsetSeconds { get; set; }
    /// <summary>
    /// Frequency and mode are nullable and so can be left out of the JSON. The filter width,
    /// attenuator index and CW pitch below are not nullable and are always written, as 0 if unset.
    /// </summary>
    [JsonPropertyName("vfo_hz")]          public long? FrequencyHz { get; set; }
    [JsonPropertyName("mode")]            public string? Mode { get; set; }
    [JsonPropertyName("filter_width_hz")] public long FilterWidthHz { get; set; }
    [JsonPropertyName("filter_sh_index")] public int? FilterIndex { get; set; }
    [JsonPropertyName("if_shift_hz")]     public int? IfShiftHz { get; set; }
    [JsonPropertyName("att_index")]       public int AttIndex { get; set; }
    [JsonPropertyName("cw_pitch_hz")]     public int CwPitchHz { get; set; }
    [JsonPropertyName("front_end")]       public string FrontEnd { get; set; } = "";
}

public sealed class CwContributionPause
{
    [JsonPropertyName("start_utc")]       public DateTime StartUtc { get; set; }
    [JsonPropertyName("end_utc")]         public DateTime? EndUtc { get; set; }
    /// <summary>
    /// Every pause is labelled "tx" unless the reason is overwritten.
    /// </summary>
    [JsonPropertyName("reason")]          public string Reason { get; set; } = "tx";
    [JsonPropertyName("audio_offset_s")]  public double AudioOffsetSeconds { get; set; }
}

public sealed class CwContributionSpot
{
    [JsonPropertyName("received_utc")]    public DateTime ReceivedUtc { get; set; }
    /// <summary>
    /// Kept as the raw string rather than parsed, so its format is whatever the producer supplied.
    /// </summary>
    [JsonPropertyName("spot_time")]       public string SpotTime { get; set; } = "";
    [JsonPropertyName("spotter")]         public string Spotter { get; set; } = "";
    [JsonPropertyName("dx_call")]         public string DxCall { get; set; } = "";
    [JsonPropertyName("freq_hz")]         public long FrequencyHz { get; set; }
    [JsonPropertyName("offset_from_vfo_hz")] public long OffsetFromVfoHz { get; set; }
    [JsonPropertyName("comment")]         public string Comment { get; set; } = "";
    [JsonPropertyName("during_recording")] public bool DuringRecording { get; set; }
    [JsonPropertyName("seen_audio_offset_s")] public double SeenAudioOffsetSeconds { get; set; }
}

public sealed class CwContributionDecoderHint
{
    [JsonPropertyName("decoder")] public string Decoder { get; set; } = "";
    [JsonPropertyName("text")]    public string Text { get; set; } = "";
    /// <summary>
    /// This default sentence is written into every sidecar unless it is replaced.
    /// </summary>
    [JsonPropertyName("note")]    public string Note { get; set; } = "built-in decoder copy during the recording; a hint only, not a label";
}
