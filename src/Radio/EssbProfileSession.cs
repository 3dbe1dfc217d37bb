using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace FT710Remote.Radio;

/// <summary>
/// Loggable, reversible engagement of the eSSB transmit profile.
///
///  - Restore only the values the engagement owns, recorded with the
///    original-settings snapshot.
///  - Back off while disconnected, while transmitting, and while the mode is
///    not USB or LSB. Nothing guesses.
///  - Selecting another preset widens the owned set; a switch to Off reverts
///    what the session owns.
///
/// Every value is write-verified against a status readback. 50-4000 Hz TX
/// BPF is tried first, and when the radio refuses it (not unlocked) the
/// profile falls back to 50-3050 Hz and says so.
/// </summary>
internal sealed class EssbProfileSession
{
    // The wider setting is applied first and verified by readback; the
    // index-zero bandwidth stays the fallback for a radio that refuses it
    // (not unlocked), and the profile says so when it has to take the
    // narrower one.
    internal const int WideTxBpf = 5;        // 50-4000 Hz.
    internal const int FallbackTxBpf = 0;    // 50-3050 Hz.

    // PROC LEVEL the Radio-only preset engages.
    internal const int RadioOnlyProcLevel = 25;

    /// <summary>
    /// The original settings recorded at first engagement.
    /// </summary>
    /// <param name="Owns">
    /// Which settings this session actually engaged, kept across a file
    /// recovery so a fresh process reverts exactly its owned subset.
    /// </param>
    internal sealed record Snapshot(
        int TxBpf,
        int Processor,
        int ProcLevel,
        int MicEqOn,
        int[] ProcEq,
        EssbFields Owns = EssbFields.None);

    private readonly object _sync = new();
    private readonly IRadioSession _radio;
    private readonly string _snapshotPath;
    private readonly Action<string>? _log;
    private readonly Action<int> _settle;

    // (freqIdx, levelDb, bwth) per band.
    internal static readonly int[] RadioOnlyProcEq =
    {
        1, 3, 5,   // P.EQ1
        0, 0, 5,   // P.EQ2
        18, 6, 5,  // P.EQ3
    };

    private EssbPreset _applied = EssbPreset.Off;
    private Snapshot? _original;
    private bool _wide;

    /// <param name="snapshotPath">
    /// Where the original-settings snapshot lives. A previous session's
    /// record is recovered at BeginConnection, because restore must be
    /// possible after the connection that engaged it ends.
    /// </param>
    /// <param name="settle"> the verification settle hook, injectable so the
    /// tests run without real waits.</param>
    public EssbProfileSession(IRadioSession radio, string snapshotPath,
        Action<string>? log = null, Action<int>? settle = null)
    {
        _radio = radio;
        _snapshotPath = snapshotPath;
        _log = log;
        _settle = settle ?? Thread.Sleep;
    }

    /// <summary>
    /// The fields one preset actually writes, recorded at first engagement.
    /// A revert restores only them.
    /// </summary>
    internal static EssbFields Owned(EssbPreset preset) => preset switch
    {
        EssbPreset.Broadcast => EssbFields.Processor | EssbFields.MicEq,
        EssbPreset.RadioOnly => EssbFields.Processor | EssbFields.ProcLevel
            | EssbFields.MicEq | EssbFields.ProcEq,
        _ => EssbFields.None,
    };

    /// <summary>True once originals are kept, until the settings are put back.</summary>
    public bool IsActive { get { lock (_sync) return _original != null; } }

    public EssbPreset Applied { get { lock (_sync) return _applied; } }

    // For the file round-trip tests only.
    internal Snapshot? OriginalForTesting { get { lock (_sync) return _original; } }

    /// <summary>
    /// A new CAT connection: nothing is applied, and the snapshot a previous
    /// session left behind is recovered when there is one.
    /// </summary>
    public void BeginConnection()
    {
        lock (_sync)
        {
            _applied = EssbPreset.Off;
            _original = LoadSnapshot();
            if (_original != null)
                Log("Recovered the eSSB preset's saved original settings from a previous session.");
        }
    }

    /// <summary>
    /// Engage a preset. Selecting the preset already applied writes nothing;
    /// selecting another preset adds its fields to the owned set and writes
    /// its targets.
    /// </summary>
    public EssbResult Apply(EssbPreset preset)
    {
        // Off goes straight to Restore, which takes the lock itself, so its checks and messages
        // are those of a revert.
        if (preset == EssbPreset.Off)
            return Restore("eSSB preset switched off");

        lock (_sync)
        {
            if (_applied == preset && _original != null)
                return new EssbResult(EssbOutcome.Unchanged, "eSSB preset already applied.", _wide);
            // The disconnected, PTT and mode gates all return before any read or snapshot, so a
            // refused apply leaves both the radio and the file untouched.
            if (!_radio.State.Connected)
                return new EssbResult(EssbOutcome.Unreadable, "CAT is disconnected.");
            if (_radio.State.Ptt)
                return new EssbResult(EssbOutcome.Deferred, "Not changed while transmitting.");

            // Gate on the mode before any read, so a wrong-mode apply does
            // not burn round trips on writes that cannot verify.
            var ssbMode = _radio.State.Mode;
            if (ssbMode != "USB" && ssbMode != "LSB")
                return new EssbResult(EssbOutcome.WrongMode, "Switch to USB or LSB first.");

            var current = ReadCurrent();
            if (current == null)
                return Unreadable("before applying the eSSB preset");
            // Snapshot and ownership land together, before any write.
            if (_original == null)
            {
                // The first engagement files the live values as the originals, so a later preset
                // switch never overwrites them with values this session already changed.
                _original = current with { Owns = Owned(preset) };
                SaveSnapshot(_original);
                Log($"Kept original {Describe(current)}.");
            }
            else if ((_original.Owns | Owned(preset)) != _original.Owns)
            {
                // Ownership only grows: switching from Broadcast to Radio-only adds PROC LEVEL and
                // P-EQ, so a revert also puts those back. The originals themselves stay as first
                // read.
                _original = _original with { Owns = _original.Owns | Owned(preset) };
                SaveSnapshot(_original);
            }

            // TX BPF tries 50-4000 first; a radio that refuses it (not
            // unlocked) keeps 50-3050 and the result says it.
            var wideOk = current.TxBpf == WideTxBpf || _radio.SetSsbTxBpf(WideTxBpf);
            var fallback = "";
            if (!wideOk)
            {
                if (!_radio.SetSsbTxBpf(FallbackTxBpf))
                    return NotVerified(
                        "the TX bandwidth could not be set (neither 50-4000 nor 50-3050 Hz was confirmed)");
                fallback = " The radio refused 50-4000 Hz (not unlocked), so 50-3050 Hz is in use.";
                Log("50-4000 Hz TX BPF refused by the radio; fell back to 50-3050 Hz.");
            }

            // The bandwidth actually in place: the target must agree with it.
            var dialWide = wideOk ? WideTxBpf : FallbackTxBpf;
            var target = Target(preset, current, dialWide);
            // Only the TX bandwidth differs from the pre-write read, because it was written and
            // confirmed above. WriteAndVerify then compares just the owned fields.
            var wanted = current with { TxBpf = dialWide };
            var applied = WriteAndVerify(
                wanted, target, PresetName(preset), Owned(preset));
            if (applied.Outcome != EssbOutcome.Applied)
                return applied;

            _applied = preset;
            _wide = wideOk;
            return new EssbResult(EssbOutcome.Applied, applied.Detail + fallback, wideOk);
        }
    }

    /// <summary>
    /// Put this session's eSSB-affected values back: the TX bandwidth and the
    /// owned fields, not every settings-page value.
    /// </summary>
    public EssbResult Restore(string reason)
    {
        lock (_sync)
        {
            if (_original == null)
                return new EssbResult(EssbOutcome.Unchanged, "Nothing to restore.");
            if (!_radio.State.Connected)
                return Keep($"CAT is disconnected ({reason}); originals kept for the next connection.");

            // A restore with PTT live would land on a radio that is on the air.
            if (_radio.State.Ptt)
                return new EssbResult(EssbOutcome.Deferred, $"Not restored while transmitting ({reason}).");

            var current = ReadCurrent();
            if (current == null)
                return Unreadable($"before restoring ({reason})");

            // The bandwidth is put back first and on its own, because the owned field set never
            // includes it.
            if (current.TxBpf != _original.TxBpf && !_radio.SetSsbTxBpf(_original.TxBpf))
                return NotVerified($"the original TX bandwidth was not confirmed ({reason})");

            // A snapshot without owns falls back to the Broadcast field set.
            var fields = _original.Owns == EssbFields.None
                ? Owned(EssbPreset.Broadcast)
                : _original.Owns;
            var restored = WriteAndVerify(
                current with { TxBpf = _original.TxBpf }, _original, "original settings", fields);
            if (restored.Outcome != EssbOutcome.Applied)
                return restored;

            // The originals and the file are cleared only after a verified restore. Any earlier
            // return keeps them, so a later Off or reconnect can retry.
            _original = null;
            _applied = EssbPreset.Off;
            _wide = false;
            DeleteSnapshot();
            Log($"Restored original eSSB-affected settings on {reason}.");
            return new EssbResult(EssbOutcome.Restored, restored.Detail);
        }
    }

    /// <summary>
    /// The snapshot a preset's owned fields are pulled from. Broadcast turns
    /// PROC and MIC EQ off and keeps the rest of the live values; Radio only
    /// takes PROC on at its own level with MIC EQ on and its own P-EQ.
    /// </summary>
    internal static Snapshot Target(EssbPreset preset, Snapshot current, int txBpf) => preset switch
    {
        EssbPreset.Broadcast => current with { TxBpf = txBpf, Processor = 0, MicEqOn = 0 },
        EssbPreset.RadioOnly => new Snapshot(
            txBpf, 1, RadioOnlyProcLevel, 1, (int[])RadioOnlyProcEq.Clone()),
        _ => current,
    };

    private static string PresetName(EssbPreset preset) => preset switch
    {
        EssbPreset.Broadcast => "Broadcast (PC DSP)",
        _ => "Radio-only 4K",
    };

    private EssbResult WriteAndVerify(Snapshot current, Snapshot target, string what,
        EssbFields fields)
    {
        var writes = Write(current, target, fields);
        if (writes == 0)
            return new EssbResult(EssbOutcome.Applied, $"{what} already in place (no writes).");

        Snapshot? last = null;
        // Two reads spaced past the radio's settle: the first covers a sluggish
        // commit, the second decides.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // The first read waits 150 ms and the second 300 ms. A test can pass a no-op settle to
            // skip the waits.
            _settle(attempt == 0 ? 150 : 300);
            last = ReadCurrent();
            if (last != null && Differences(last, target, fields) == "")
            {
                Log($"{what}: {writes} write(s), confirmed by readback.");
                return new EssbResult(EssbOutcome.Applied, $"{what} applied and verified ({writes} write(s)).");
            }
            if (last != null) Log($"{what}: readback differs: {Differences(last, target, fields)}");
            // Reassert what the readback still shows, then read again.
            if (attempt == 0 && last != null) writes += Write(last, target, fields);
        }

        var cause = last == null ? "readback unanswered" : "readback still differs: " + Differences(last, target, fields);
        Log($"{what}: {cause} after {writes} write(s); originals kept.");
        return new EssbResult(EssbOutcome.NotVerified, $"{what} could not be verified ({cause}).");
    }

    /// <returns>how many CAT writes were sent: differing settings only, and
    /// none when the board already holds the target.</returns>
    private int Write(Snapshot current, Snapshot target, EssbFields fields)
    {
        var writes = 0;
        // Owning PROC implies owning PROC LEVEL. Turning PROC on also writes the level, so the
        // switch never comes up at a stale level.
        fields = Expand(fields);
        var procSwitchWritten = false;
        if (fields.HasFlag(EssbFields.Processor) && current.Processor != target.Processor)
        {
            _radio.SetControl("processor", target.Processor);
            writes++;
            procSwitchWritten = true;
        }
        // PROC LEVEL is written whenever the level disagrees, and also when the
        // target has PROC on and the switch was just written.
        if (fields.HasFlag(EssbFields.ProcLevel))
        {
            // After the switch is written on, the level is sent even when it already matches, so
            // the level lands after the switch.
            if ((procSwitchWritten && target.Processor != 0) || current.ProcLevel != target.ProcLevel)
            {
                _radio.SetControl("proc_level", target.ProcLevel);
                writes++;
            }
        }
        if (fields.HasFlag(EssbFields.MicEq) && current.MicEqOn != target.MicEqOn)
        {
            _radio.SetControl("mic_eq", target.MicEqOn);
            writes++;
        }
        if (!fields.HasFlag(EssbFields.ProcEq))
            return writes;
        // The nine P-EQ values are three bands of (freq, level, bwth). Band 0 is written to EQ
        // slot 3, so the P.EQ bands occupy slots 3-5.
        for (var band = 0; band < 3; band++)
        {
            var b = band * 3;
            if (current.ProcEq[b] != target.ProcEq[b])
            {
                _radio.SetEqFreq(3 + band, target.ProcEq[b]);
                writes++;
            }
            if (current.ProcEq[b + 1] != target.ProcEq[b + 1])
            {
                _radio.SetEqLevel(3 + band, target.ProcEq[b + 1]);
                writes++;
            }
            if (current.ProcEq[b + 2] != target.ProcEq[b + 2])
            {
                _radio.SetEqBwth(3 + band, target.ProcEq[b + 2]);
                writes++;
            }
        }
        return writes;
    }

    private Snapshot? ReadCurrent()
    {
        var tx = _radio.ReadSsbTxBpf();
        var processor = _radio.ReadControlValue("processor");
        var procLevel = _radio.ReadControlValue("proc_level");
        var micEq = _radio.ReadControlValue("mic_eq");
        var procEq = _radio.ReadProcessorEq();
        // Any single unanswered read voids the whole snapshot, so a partial read never becomes the
        // originals or a comparison base.
        if (tx == null || processor == null || procLevel == null
            || micEq == null || procEq == null || procEq.Length != 9)
            return null;
        return new Snapshot(tx.Value, processor.Value, procLevel.Value, micEq.Value, procEq);
    }

    private static EssbFields Expand(EssbFields fields) => fields.HasFlag(EssbFields.Processor)
        ? fields | EssbFields.ProcLevel
        : fields;

    /// <summary>What the verification compares: the owned fields only.</summary>
    internal static string Differences(Snapshot read, Snapshot want, EssbFields fields)
    {
        var diffs = new List<string>();
        if (fields.HasFlag(EssbFields.Processor) && read.Processor != want.Processor)
            diffs.Add($"PR0 read {read.Processor}, want {want.Processor}");
        // Expand runs after the PROC check, because the PROC switch is compared only when it is
        // owned outright.
        fields = Expand(fields);
        // PROC OFF targets do not owe PROC LEVEL.
        if (fields.HasFlag(EssbFields.ProcLevel) && want.Processor != 0 && read.ProcLevel != want.ProcLevel)
            diffs.Add($"PL read {read.ProcLevel}, want {want.ProcLevel}");
        if (fields.HasFlag(EssbFields.MicEq) && read.MicEqOn != want.MicEqOn)
            diffs.Add($"PR1 read {read.MicEqOn}, want {want.MicEqOn}");
        if (fields.HasFlag(EssbFields.ProcEq))
            for (var i = 0; i < 9; i++)
                if (read.ProcEq[i] != want.ProcEq[i])
                    diffs.Add($"EX0303{11 + i:D2} read {read.ProcEq[i]}, want {want.ProcEq[i]}");
        return string.Join("; ", diffs);
    }

    private static string Describe(Snapshot s) =>
        $"TX BPF index {s.TxBpf}, PROC {(s.Processor != 0 ? "ON" : "OFF")} level {s.ProcLevel}, " +
        $"MIC EQ {(s.MicEqOn != 0 ? "ON" : "OFF")}, P-EQ " +
        string.Join(" / ", Enumerable.Range(0, 3).Select(b =>
            $"{s.ProcEq[b * 3]}:{s.ProcEq[b * 3 + 1]:+0;-0;0}:{s.ProcEq[b * 3 + 2]}"));

    private EssbResult Unreadable(string when)
    {
        Log($"eSSB settings could not be read {when}; nothing was changed.");
        return new EssbResult(EssbOutcome.Unreadable, $"Settings could not be read {when}; nothing changed.");
    }

    private EssbResult NotVerified(string detail)
    {
        // Originals stay filed while the radio differs.
        Log($"eSSB: {detail}; originals kept.");
        // The first letter is capitalised for the result text, while the log keeps the lower-case
        // phrase. Detail must be at least one character.
        return new EssbResult(EssbOutcome.NotVerified, $"{char.ToUpperInvariant(detail[0])}{detail[1..]}.");
    }

    private EssbResult Keep(string detail)
    {
        Log(detail);
        // A disconnected restore reports NotVerified, so callers can tell it apart from a restore
        // that succeeded.
        return new EssbResult(EssbOutcome.NotVerified, detail);
    }

    private Snapshot? LoadSnapshot()
    {
        try
        {
            if (!File.Exists(_snapshotPath))
                return null;
            var json = File.ReadAllText(_snapshotPath);
            var snapshot = JsonSerializer.Deserialize<Snapshot>(json);
            // A file without a nine-entry ProcEq is treated as absent, because Write and
            // Differences index all nine entries.
            return snapshot?.ProcEq is { Length: 9 } ? snapshot : null;
        }
        catch (Exception ex)
        {
            Log("eSSB original-settings file could not be read: " + ex.Message);
            return null;
        }
    }

    private void SaveSnapshot(Snapshot snapshot)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_snapshotPath)!);
            var doc = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true });
            // The file is written to a .tmp sibling and then moved over the target, so a crash
            // mid-write leaves the earlier snapshot whole.
            var tmp = _snapshotPath + ".tmp";
            File.WriteAllText(tmp, doc);
            File.Move(tmp, _snapshotPath, true);
        }
        catch (Exception ex)
        {
            // The engagement still works this session; only crash recovery of
            // the originals is lost.
            Log("eSSB original-settings file could not be saved (restore still works this session): " + ex.Message);
        }
    }

    private void DeleteSnapshot()
    {
        try
        {
            if (File.Exists(_snapshotPath))
                File.Delete(_snapshotPath);
        }
        catch (Exception ex)
        {
            Log("eSSB original-settings file could not be removed: " + ex.Message);
        }
    }

    private void Log(string message) => _log?.Invoke(message);
}
