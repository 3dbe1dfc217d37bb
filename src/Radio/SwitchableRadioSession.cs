/*
 * Holds one IRadioSession at a time and forwards every member to it, reading _backend on each
 * call, so calls made after a switch reach the new backend. It subscribes to the current backend's
 * StateChanged and ScopeFrame and re-raises them from its own events, so subscribers attach once
 * and keep receiving across switches. SwitchTo unhooks the old backend and hooks the new one under
 * _gate. It then publishes the new backend's State, so listeners refresh even if the new backend
 * raises nothing yet. The constructor must hook the initial backend, or its events would never be
 * forwarded.
 */
using FT710Remote.Scope;

namespace FT710Remote.Radio;

/// <summary>
/// The session the console drives: the local radio, or a remote station while one is connected.
/// Every call goes to the current <see cref="Backend"/>, and its events are passed on, so the
/// view model keeps one session across the switch.
/// </summary>
public sealed class SwitchableRadioSession : IRadioSession
{
    /// <summary>
    /// Only SwitchTo takes this lock, so two switches cannot interleave their detach and attach
    /// steps; the forwarding members read _backend without it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The backend whose events are currently hooked: Attach has run on it and Detach has not.
    /// </summary>
    private IRadioSession _backend;

    /// <summary>
    /// A null backend throws when Attach subscribes to its events.
    /// </summary>
    public SwitchableRadioSession(IRadioSession backend)
    {
        _backend = backend;
        // Hooked here so events flow before any SwitchTo; SwitchTo later detaches this same
        // instance.
        Attach(backend);
    }

    /// <summary>
    /// Raised on whichever thread the current backend raises its own event, since the handlers
    /// below invoke synchronously.
    /// </summary>
    public event Action<RadioState>? StateChanged;
    public event Action<ScopeFrameData>? ScopeFrame;

    /// <summary>
    /// The current backend; it may change after any SwitchTo, so a caller that holds it can end up
    /// on a backend that is no longer in use.
    /// </summary>
    public IRadioSession Backend => _backend;

    /// <summary>Moves every later call to <paramref name="backend"/> and publishes its state.</summary>
    public void SwitchTo(IRadioSession backend)
    {
        lock (_gate)
        {
            // Switching to the backend already in use does nothing and publishes no state.
            if (ReferenceEquals(backend, _backend)) return;
            // Detaching first keeps the old backend's events from reaching subscribers; without it
            // both backends would feed StateChanged and ScopeFrame.
            Detach(_backend);
            _backend = backend;
            Attach(backend);
        }
        // Raised after the lock is released, so slow handlers do not hold up another switch; it
        // uses the parameter, which is the backend just installed.
        StateChanged?.Invoke(backend.State);
    }

    /// <summary>
    /// Attach and Detach subscribe the same instance methods, so each -= removes exactly what the
    /// matching += added.
    /// </summary>
    private void Attach(IRadioSession backend)
    {
        backend.StateChanged += OnStateChanged;
        backend.ScopeFrame += OnScopeFrame;
    }

    private void Detach(IRadioSession backend)
    {
        backend.StateChanged -= OnStateChanged;
        backend.ScopeFrame -= OnScopeFrame;
    }

    /// <summary>
    /// Passes the backend's state through unchanged; with no subscribers the null-conditional makes
    /// it a no-op.
    /// </summary>
    private void OnStateChanged(RadioState state) => StateChanged?.Invoke(state);

    private void OnScopeFrame(ScopeFrameData frame) => ScopeFrame?.Invoke(frame);

    /// <summary>Centres the scope's fixed window on <paramref name="centerHz"/> off the caller's thread.</summary>
    public Task RecentreScopeAsync(long centerHz) =>
        Task.Run(() => _backend.SetScopeFixedWindowCentered(centerHz));

    /// <summary>Restarts the local scope stream; a remote station's scope is the station's own.</summary>
    public Task<(bool Ok, string Status)> StartScopeAsync() => _backend is RadioService local
        ? Task.Run(() => (local.RestartScope(), local.State.ScopeStatus ?? ""))
        : Task.FromResult((false, "The scope comes from the remote station."));

    /// <summary>
    /// Each forwarding member reads _backend once; a call already running when SwitchTo happens
    /// finishes on the backend it started on.
    /// </summary>
    public RadioState State => _backend.State;
    public bool ReceivePassbandBusy => _backend.ReceivePassbandBusy;
    public bool SliderBusy(string name) => _backend.SliderBusy(name);
    /// <summary>
    /// The Queue members hand values to the backend's own queueing; this class adds no buffering or
    /// coalescing of its own.
    /// </summary>
    public void QueueControl(string name, double value) => _backend.QueueControl(name, value);
    public void QueueReceivePassband(int? width, int? shift) => _backend.QueueReceivePassband(width, shift);
    public void QueueScopeLevel(int value) => _backend.QueueScopeLevel(value);
    public void QueueScopePan(long left) => _backend.QueueScopePan(left);
    public void QueueScopeTune(char vfo, long hz) => _backend.QueueScopeTune(vfo, hz);
    public void QueueScopeDragTune(char vfo, long hz, bool final) => _backend.QueueScopeDragTune(vfo, hz, final);
    public void QueueScopeTuneAndPan(char vfo, long hz, long left) => _backend.QueueScopeTuneAndPan(vfo, hz, left);
    /// <summary>
    /// Callers typed as this class get readBack true from this declaration; callers using the
    /// interface get the interface's default.
    /// </summary>
    public void SetControl(string name, double value, bool readBack = true) => _backend.SetControl(name, value, readBack);
    public void SetFrequency(char vfo, long hz) => _backend.SetFrequency(vfo, hz);
    public void SetMode(string mode) => _backend.SetMode(mode);
    public void SetPtt(bool on) => _backend.SetPtt(on);
    public bool TxBpfSupported => _backend.TxBpfSupported;
    public int? ReadModSource(string? mode = null) => _backend.ReadModSource(mode);
    public bool SetModSource(int value, string? mode = null) => _backend.SetModSource(value, mode);
    public bool SetUsbModGain(int value, string? mode = null) => _backend.SetUsbModGain(value, mode);
    public int? ReadUsbModGain(string? mode = null) => _backend.ReadUsbModGain(mode);
    public int[]? ReadMicEq() => _backend.ReadMicEq();
    public int[]? ReadProcessorEq() => _backend.ReadProcessorEq();
    public int? ReadControlValue(string name) => _backend.ReadControlValue(name);
    public int? ReadTxBpf() => _backend.ReadTxBpf();
    public int? ReadSsbTxBpf() => _backend.ReadSsbTxBpf();
    public bool SetSsbTxBpf(int index) => _backend.SetSsbTxBpf(index);
    public bool SetTxBpf(int value) => _backend.SetTxBpf(value);
    public bool SupportsLocalAudio => _backend.SupportsLocalAudio;
    public void SetFilterWidth(int shIndex) => _backend.SetFilterWidth(shIndex);
    public void SetActiveVfo(char vfo) => _backend.SetActiveVfo(vfo);
    public void SwapVfo() => _backend.SwapVfo();
    public void CopyVfoAToB() => _backend.CopyVfoAToB();
    public void SetSplit(bool on) => _backend.SetSplit(on);
    public void Tune() => _backend.Tune();
    public void CwZeroIn() => _backend.CwZeroIn();
    public void SetTuner(bool enabled) => _backend.SetTuner(enabled);
    public void AtasStart() => _backend.AtasStart();
    public void AtasStop() => _backend.AtasStop();
    public void AtasUp() => _backend.AtasUp();
    public void AtasDown() => _backend.AtasDown();
    public void SetTunerType(int type) => _backend.SetTunerType(type);
    public void SetRit(bool on) => _backend.SetRit(on);
    public void SetXit(bool on) => _backend.SetXit(on);
    public void SetClarOffset(int hz) => _backend.SetClarOffset(hz);
    public void ClarClear() => _backend.ClarClear();
    public void SetAmcRelease(int value) => _backend.SetAmcRelease(value);
    public void SetVoxSelect(int value) => _backend.SetVoxSelect(value);
    public void SetRfSqlVr(int value) => _backend.SetRfSqlVr(value);
    public void SetAgc(int value) => _backend.SetAgc(value);
    public void SetEqFreq(int band, int index) => _backend.SetEqFreq(band, index);
    public void SetEqLevel(int band, int db) => _backend.SetEqLevel(band, db);
    public void SetEqBwth(int band, int value) => _backend.SetEqBwth(band, value);
    public void SetVox(bool on) => _backend.SetVox(on);
    public void SetVoxGain(int value) => _backend.SetVoxGain(value);
    public void SetVoxDelay(int index) => _backend.SetVoxDelay(index);
    public void SetAntiVox(int value) => _backend.SetAntiVox(value);
    public void SetScopeSpeed(int index) => _backend.SetScopeSpeed(index);
    public void SetScopePeak(int index) => _backend.SetScopePeak(index);
    public void SetScopeColor(int index) => _backend.SetScopeColor(index);
    public void SetScopeMode(int index) => _backend.SetScopeMode(index);
    public void SetScopeSpan(int index) => _backend.SetScopeSpan(index);
    public void SetScopeFixedWindowCentered(long centerHz) => _backend.SetScopeFixedWindowCentered(centerHz);
    public bool PlayCwMemory(int memoryType, int slot) => _backend.PlayCwMemory(memoryType, slot);
    public void StopCwMemoryPlayback() => _backend.StopCwMemoryPlayback();
    public bool CwMemoryPlaybackActive => _backend.CwMemoryPlaybackActive;
    public void SetRadioPower(bool on) => _backend.SetRadioPower(on);
    public void SetCwKeyerType(int type) => _backend.SetCwKeyerType(type);
    public void SetCwKeyerEnabled(bool enabled) => _backend.SetCwKeyerEnabled(enabled);
    public void SetCwBreakInEnabled(bool enabled) => _backend.SetCwBreakInEnabled(enabled);
    public void SetCwFullBreakIn(bool full) => _backend.SetCwFullBreakIn(full);
    public void SetCwSpeed(int wpm) => _backend.SetCwSpeed(wpm);
    public void SetCwPitch(int hz) => _backend.SetCwPitch(hz);
    public void SetCwDelay(int milliseconds) => _backend.SetCwDelay(milliseconds);
    /// <summary>
    /// The async members return the backend's task directly, so cancellation, results and
    /// exceptions are the backend's, and a later switch does not move a read already started.
    /// </summary>
    public Task<IReadOnlyList<RadioMemoryChannel>> ReadRadioMemoriesAsync(CancellationToken cancellationToken) =>
        _backend.ReadRadioMemoriesAsync(cancellationToken);
    public Task<IReadOnlyDictionary<string, string>> ReadMenuAsync(IReadOnlyList<string> addresses, CancellationToken cancellationToken) =>
        _backend.ReadMenuAsync(addresses, cancellationToken);
    public Task<string> WriteMenuAsync(string address, string value, CancellationToken cancellationToken) =>
        _backend.WriteMenuAsync(address, value, cancellationToken);
}
