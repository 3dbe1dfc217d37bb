/*
 * Declares two immutable positional records that hold diagnostic snapshot values for the spectrum
 * scope and the remote connection; as records, they compare by value and carry no behavior.
 */
using System;

namespace FT710Remote.Diagnostics;

/// <summary>
/// Frequencies are held as whole hertz in long fields; LastGenuineFrame is nullable, so a snapshot
/// can omit it.
/// </summary>
public sealed record ScopeDiagnosticState(
    bool ReaderRunning,
    string ReaderStatus,
    long GenuineFrames,
    DateTimeOffset? LastGenuineFrame,
    double ApproximateFrameRate,
    long WindowLeftHz,
    long WindowRightHz,
    long CenterHz,
    long SpanHz,
    bool Direct3DEnabled,
    string Renderer,
    string D3DInitialization,
    string GpuAdapter,
    string FeatureLevel,
    string RendererError,
    string WaterfallSamplingMode,
    int PresentationFps,
    bool LayeredRenderer);

/// <summary>
/// ReconnectCount and LastTxPacket are nullable, so a snapshot can leave either unset.
/// </summary>
public sealed record RemoteDiagnosticState(
    bool RemoteModeEnabled,
    string Mode,
    string Role,
    bool Connected,
    bool ControlSocketConnected,
    bool AudioSocketConnected,
    bool ScopeSocketConnected,
    int? ReconnectCount,
    string StationStatus,
    string ClientStatus,
    string LastError,
    bool PttLeaseActive,
    string RxAudioStreaming,
    string TxAudioStreaming,
    long TxPacketsSent,
    DateTimeOffset? LastTxPacket);
