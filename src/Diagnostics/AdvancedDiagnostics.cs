/*
 * Two immutable positional records hold a point-in-time snapshot of radio connection state and
 * audio routing state. They carry data only, and as records they compare by value across every
 * member.
 */
using System;
using System.Collections.Generic;

namespace FT710Remote.Diagnostics
{
    /// <summary>
    /// A snapshot may leave the members declared with ? unset; all other members are declared
    /// non-nullable.
    /// </summary>
    public sealed record RadioDiagnosticState(
        bool Connected,
        string? Model,
        string ConfiguredPort,
        int ConfiguredBaud,
        string? ActivePort,
        int? ActiveBaud,
        string ConnectionState,
        DateTimeOffset? LastSuccessfulCatCommand,
        string? LastCatError,
        int? ReconnectCount,
        bool Ptt,
        string? Mode,
        long? FrequencyHz,
        int? TxBpf
    );

    /// <summary>
    /// RecentEvents is typed as a read-only list, so record equality compares the list reference
    /// and not its contents.
    /// </summary>
    public sealed record AudioDiagnosticState(
        string? RadioRxId,
        string? RadioTxId,
        string? MicrophoneId,
        string? SpeakerId,
        string? OpenRadioRxId,
        string? OpenRadioTxId,
        string? ValidatedRadioContainerId,
        bool AudioBridgeRunning,
        bool TxAudioBridgeRunning,
        bool RadioOutputActive,
        long RxCaptureCallbacks,
        long RxCaptureBytes,
        long TxCaptureCallbacks,
        long TxCaptureBytes,
        bool CompatibilityMode,
        string? RxStatusShown,
        string? TxStatusShown,
        string? AudioBridgeStatus,
        string? TxAudioBridgeStatus,
        IReadOnlyList<string> RecentEvents
    );
}
