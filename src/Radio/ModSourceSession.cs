/*
 * Switches the radio's MOD SOURCE to USB (value 1) per mode and later puts the original back. The
 * first ApplyUsb for a key reads the original into a snapshot, and Restore writes originals back
 * and drops each snapshot that succeeds. Switched snapshots are mirrored to an optional JSON file
 * after every change. This lets BeginConnection on a later connection restore values a session
 * left on USB. One lock guards the snapshot list, the file and the radio calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;

namespace FT710Remote.Radio;

internal sealed class ModSourceSession
{
    private readonly object _sync = new();
    /// <summary>
    /// Entries are keyed by KeyFor rather than by mode name, so modes sharing a MOD SOURCE address
    /// share one snapshot. Only the first such mode's original is captured.
    /// </summary>
    private readonly List<(string Address, Snapshot Snapshot)> _snapshots = new();
    private readonly IRadioSession _radio;
    private readonly Action<string>? _log;
    private readonly string? _pendingPath;

    internal static ModSourceSession? ForCrashRestore { get; set; }

    internal int? OriginalSourceForTesting
    {
        get { lock (_sync) return _snapshots.Count == 0 ? null : _snapshots[0].Snapshot.OriginalSource; }
    }

    internal int? OriginalSourceForModeForTesting(string mode)
    {
        lock (_sync) return Find(KeyFor(mode))?.OriginalSource;
    }

    public ModSourceSession(IRadioSession radio, Action<string>? log = null, string? snapshotPath = null)
    {
        _radio = radio;
        _log = log;
        _pendingPath = snapshotPath;
    }

    public void BeginConnection(bool restoreSaved = true)
    {
        lock (_sync)
        {
            // This discards the in-memory snapshots but leaves the saved file untouched, so its
            // entries wait for a call with restoreSaved true.
            if (!restoreSaved)
            {
                _snapshots.Clear();
                return;
            }
            var pending = LoadPending();
            foreach (var (_, snapshot) in _snapshots)
            {
                // Saved entries take precedence over an in-memory snapshot with the same key, and
                // unswitched snapshots need no restore.
                if (!snapshot.UsbApplied || pending.Any(p => KeyFor(p.Mode) == KeyFor(snapshot.Mode))) continue;
                pending.Add(new PendingRestore(snapshot.Mode, snapshot.OriginalSource));
            }
            _snapshots.Clear();
            if (pending.Count == 0) return;
            var unresolved = new List<PendingRestore>();
            foreach (var original in pending)
            {
                var restored = false;
                // While CAT is disconnected the radio is not called and the entry stays
                // unresolved.
                try { restored = _radio.State.Connected && _radio.SetModSource(original.OriginalSource, original.Mode); }
                catch (Exception ex) { Log($"MOD SOURCE from an earlier session could not be restored for {original.Mode}: {ex.Message}"); }
                if (restored) Log($"Restored MOD SOURCE {original.OriginalSource} for {original.Mode}, left on USB by an earlier session that ended without restoring it.");
                else unresolved.Add(original);
            }
            // Only failures are kept; an empty list deletes the file.
            SavePending(unresolved);
        }
    }

    public void TryRestoreForCrash(TimeSpan timeout)
    {
        // The wait is bounded so closing cannot hang behind a busy radio call, and on timeout
        // nothing is restored. Monitor is reentrant, so Restore's own lock succeeds on this
        // thread.
        if (!Monitor.TryEnter(_sync, timeout)) return;
        try { Restore("unexpected close"); }
        catch { }
        finally { Monitor.Exit(_sync); }
    }

    public bool ApplyUsb(string mode)
    {
        lock (_sync)
        {
            try
            {
                if (!_radio.State.Connected)
                {
                    Log("MOD SOURCE could not be prepared because CAT is disconnected.");
                    return false;
                }
                var key = KeyFor(mode);
                var snapshot = Find(key);
                if (snapshot is null)
                {
                    var original = _radio.ReadModSource(mode);
                    if (original is null)
                    {
                        Log($"MOD SOURCE could not be read before USB was requested for {mode}.");
                        return false;
                    }
                    snapshot = new Snapshot(original.Value, mode);
                    _snapshots.Add((key, snapshot));
                    Log($"Captured session-original MOD SOURCE {original} for {mode}.");
                }
                if (snapshot.UsbApplied) return true;
                // A mode already on USB needs no change. UsbApplied stays false, so the mode is
                // never saved and restore leaves it alone.
                if (snapshot.OriginalSource == 1) return true;
                if (!_radio.SetModSource(1, snapshot.Mode))
                {
                    Log($"MOD SOURCE could not be changed to USB for {snapshot.Mode}.");
                    return false;
                }
                // The flag is set only after the radio accepted the change, then saved at once so
                // a crash after this still leaves a record.
                snapshot.UsbApplied = true;
                SaveApplied();
                Log($"Applied temporary USB MOD SOURCE for {snapshot.Mode}.");
                return true;
            }
            catch (Exception ex)
            {
                Log($"MOD SOURCE USB preparation failed: {ex.Message}");
                return false;
            }
        }
    }

    public bool Restore(string reason)
    {
        lock (_sync)
        {
            var allRestored = true;
            // The index advances only on failure, because RemoveAt shifts the next snapshot into
            // position i.
            for (var i = 0; i < _snapshots.Count; )
            {
                if (RestoreOne(_snapshots[i].Snapshot, reason)) _snapshots.RemoveAt(i);
                else { allRestored = false; i++; }
            }
            SaveApplied();
            return allRestored;
        }
    }

    private bool RestoreOne(Snapshot snapshot, string reason)
    {
        // A snapshot that was never switched has nothing to put back, and returning true lets
        // Restore drop it.
        if (!snapshot.UsbApplied) return true;
        if (!_radio.State.Connected)
        {
            Log($"MOD SOURCE could not be restored on {reason} because CAT is disconnected.");
            return false;
        }
        try
        {
            if (!_radio.SetModSource(snapshot.OriginalSource, snapshot.Mode))
            {
                Log($"MOD SOURCE could not be restored on {reason}.");
                return false;
            }
            Log($"Restored session-original MOD SOURCE {snapshot.OriginalSource} for {snapshot.Mode} on {reason}.");
            return true;
        }
        catch (Exception ex)
        {
            Log($"MOD SOURCE could not be restored on {reason}: {ex.Message}");
            return false;
        }
    }

    private Snapshot? Find(string key)
    {
        foreach (var (address, snapshot) in _snapshots)
            if (address == key) return snapshot;
        return null;
    }

    /// <summary>
    /// When no address is known, each mode gets its own fallback key.
    /// </summary>
    private static string KeyFor(string mode) => RadioService.ModSourceAddress(mode) ?? "mode:" + mode;

    private void SaveApplied() =>
        SavePending(_snapshots.Where(s => s.Snapshot.UsbApplied)
            .Select(s => new PendingRestore(s.Snapshot.Mode, s.Snapshot.OriginalSource)).ToList());

    internal sealed record PendingRestore(string Mode, int OriginalSource);

    private List<PendingRestore> LoadPending()
    {
        if (_pendingPath is null) return [];
        try
        {
            if (!File.Exists(_pendingPath)) return [];
            // This drops entries without a mode or with a source outside 0 to 3, and source 1, the
            // value ApplyUsb sets.
            return JsonSerializer.Deserialize<List<PendingRestore>>(File.ReadAllText(_pendingPath))?
                .Where(p => !string.IsNullOrWhiteSpace(p.Mode) &&
                    p.OriginalSource is >= 0 and <= 3 && p.OriginalSource != 1).ToList() ?? [];
        }
        catch (Exception ex) { Log($"Saved MOD SOURCE originals could not be read: {ex.Message}"); return []; }
    }

    private void SavePending(List<PendingRestore> pending)
    {
        if (_pendingPath is null) return;
        try
        {
            if (pending.Count == 0)
            {
                if (File.Exists(_pendingPath)) File.Delete(_pendingPath);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_pendingPath)!);
            // A fixed temporary name is used beside the file, then moved over it so the file is
            // replaced whole.
            var temporary = _pendingPath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(pending, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, _pendingPath, true);
        }
        catch (Exception ex) { Log($"Saved MOD SOURCE originals could not be updated (restore still works this session): {ex.Message}"); }
    }

    private void Log(string message) => _log?.Invoke(message);

    private sealed class Snapshot
    {
        public Snapshot(int originalSource, string mode)
        {
            OriginalSource = originalSource;
            Mode = mode;
        }
        public int OriginalSource { get; }
        public string Mode { get; }
        public bool UsbApplied { get; set; }
    }
}
