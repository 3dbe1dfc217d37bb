/*
 * Defines the radio connection contract the console and the FM profile session use, plus a
 * one-slot mailbox for frequency targets. Optional features get default bodies that do nothing,
 * return null or false, or return faulted tasks, so a connection only overrides what it supports.
 * The mailbox keeps just the newest requested target, guards it with a lock, and lets a final
 * target wait until a consumer takes it.
 */
using System.Threading;
using FT710Remote.Scope;

namespace FT710Remote.Radio;

/// <summary>
/// A connection to the FT-710: exposes <see cref="State"/> (read-only snapshot), the <see cref="StateChanged"/> and
/// <see cref="ScopeFrame"/> events, and the control writes and reads the console issues. Optional features have
/// default implementations that do nothing or report that they are not supported.
/// </summary>
public interface IRadioSession
{
    event Action<RadioState>? StateChanged;
    event Action<ScopeFrameData>? ScopeFrame;
    RadioState State { get; }
    bool ReceivePassbandBusy { get; }
    bool SliderBusy(string name);
    void QueueControl(string name, double value);
    void QueueReceivePassband(int? width, int? shift);
    void QueueScopeLevel(int value);
    void QueueScopePan(long left);
    void QueueScopeTune(char vfo, long hz);
    // Latest-wins drag tune; <paramref name="final"/> ends the burst. By default an ordinary queued scope tune.
    void QueueScopeDragTune(char vfo, long hz, bool final) => QueueScopeTune(vfo, hz);
    // Tune and pan together; by default the two queued writes are issued separately.
    void QueueScopeTuneAndPan(char vfo, long hz, long left)
    {
        // The default queues the tune before the pan as two separate writes, so the pair is not
        // issued as one operation.
        QueueScopeTune(vfo, hz);
        QueueScopePan(left);
    }
    void SetControl(string name, double value, bool readBack = true); // readBack false for per-detent writes
    // Transmit power in watts: the radio's own power control.
    void SetPowerWatts(int watts, bool readBack = true) => SetControl("tx_power", watts, readBack);
    void SetFrequency(char vfo, long hz);
    void SetMode(string mode);
    void SetPtt(bool on);
    bool TxBpfSupported { get; }
    int? ReadModSource(string? mode = null);
    bool SetModSource(int value, string? mode = null);
    bool SetUsbModGain(int value, string? mode = null);
    /// <summary>
    /// These null defaults make a connection without MIC EQ reads look unreadable;
    /// FmMicProfileSession's ReadCurrent then returns null and the profile reports Unreadable
    /// without writing anything.
    /// </summary>
    int? ReadUsbModGain(string? mode = null) => null;
    int[]? ReadMicEq() => null;
    int[]? ReadProcessorEq() => null;
    int? ReadControlValue(string name) => null;
    int? ReadTxBpf();
    /// <summary>
    /// Outside USB or LSB this returns null without calling ReadTxBpf; in FM mode, for example, the
    /// result is null even if a TX BPF value exists.
    /// </summary>
    int? ReadSsbTxBpf() => State.Mode is "USB" or "LSB" ? ReadTxBpf() : null;
    /// <summary>
    /// The &amp;&amp; short-circuits, so SetTxBpf is never called outside USB or LSB and the method
    /// returns false.
    /// </summary>
    bool SetSsbTxBpf(int index) => State.Mode is "USB" or "LSB" && SetTxBpf(index);
    bool SetTxBpf(int value);
    bool SupportsLocalAudio { get; }
    void SetFilterWidth(int shIndex);
    void SetActiveVfo(char vfo);
    void SwapVfo();
    void CopyVfoAToB();
    void SetSplit(bool on);
    void Tune();
    void CwZeroIn();
    void SetTuner(bool enabled);
    void AtasStart();
    void AtasStop();
    void AtasUp(); void AtasDown();
    void SetTunerType(int type);
    void SetRit(bool on);
    void SetXit(bool on);
    void SetClarOffset(int hz);
    void ClarClear();
    void SetAmcRelease(int value);
    void SetVoxSelect(int value);
    void SetRfSqlVr(int value);
    void SetAgc(int value);
    void SetEqFreq(int band, int index);
    void SetEqLevel(int band, int db);
    void SetEqBwth(int band, int value);
    void SetVox(bool on);
    void SetVoxGain(int value);
    void SetVoxDelay(int index);
    void SetAntiVox(int value);
    void SetScopeSpeed(int index);
    void SetScopePeak(int index);
    void SetScopeColor(int index);
    void SetScopeMode(int index);
    void SetScopeSpan(int index);
    void SetScopeFixedWindowCentered(long centerHz);
    /// <summary>
    /// By default no CW memory playback starts, so the active flag stays false and the setter
    /// methods are no-ops.
    /// </summary>
    bool PlayCwMemory(int memoryType, int slot) => false;
    void StopCwMemoryPlayback() { }
    bool CwMemoryPlaybackActive => false;
    void SetRadioPower(bool on) { }
    void SetCwKeyerType(int type) { }
    void SetCwKeyerEnabled(bool enabled) { }
    void SetCwBreakInEnabled(bool enabled) { }
    void SetCwFullBreakIn(bool full) { }
    void SetCwSpeed(int wpm) { }
    void SetCwPitch(int hz) { }
    void SetCwDelay(int milliseconds) { }
    /// <summary>
    /// The async defaults return already-faulted tasks, so awaiting them throws
    /// NotSupportedException rather than yielding an empty result.
    /// </summary>
    Task<IReadOnlyList<RadioMemoryChannel>> ReadRadioMemoriesAsync(CancellationToken cancellationToken) =>
        Task.FromException<IReadOnlyList<RadioMemoryChannel>>(new NotSupportedException("This connection cannot read radio memories."));
    Task<IReadOnlyDictionary<string, string>> ReadMenuAsync(IReadOnlyList<string> addresses, CancellationToken cancellationToken) =>
        Task.FromException<IReadOnlyDictionary<string, string>>(new NotSupportedException("This connection cannot read the radio menu."));
    Task<string> WriteMenuAsync(string address, string value, CancellationToken cancellationToken) =>
        Task.FromException<string>(new NotSupportedException("This connection cannot change the radio menu."));
}

/// <summary>
/// Holds at most one pending target, and each Submit replaces the previous one, so a consumer sees
/// only the newest request.
/// </summary>
internal sealed class LatestDesiredFrequencyMailbox
{
    private Target? _pending;
    public void Submit(Target target)
    {
        // A pending final target is not displaced by a non-final one, but a newer final one
        // replaces it; after Submit(final 7100000 Hz) and then Submit(non-final 7101000 Hz),
        // 7100000 stays pending until taken.
        lock (this) { if (_pending is { Final: true } && !target.Final) return; _pending = target; }
    }
    public bool TryTake(out Target target)
    {
        // Taking clears the slot, so each target is delivered once, and the next Submit, final or
        // not, is accepted again.
        lock (this) { if (_pending is not { } pending) { target = default; return false; } target = pending; _pending = null; return true; }
    }
    public readonly record struct Target(char Vfo, long Hz, long? ScopeLeft, bool Final);
}
