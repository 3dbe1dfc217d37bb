using System.IO;
using System.Text.Json;

namespace FT710Remote.Radio;

/// <summary>
/// The FM Profile's save/apply/restore logic. It owns the 9 MIC EQ registers, mic_eq, mic_gain lifecycle around the
/// pure <see cref="FmAudioProfile.MicEqRegisters"/> target: capture the operator's current MIC EQ state before the first
/// profile write, keep it in memory and (crash-recoverably) in a small JSON snapshot file; apply the FM profile through
/// <see cref="IRadioSession"/> (EQ1..3 freq/level/bandwidth, mic_eq on, mic_gain 10), writing only the settings that
/// differ — nothing is written when they are already right; restore the original MIC EQ state through the same path and
/// delete the snapshot — but only once a restore's read-back shows the original state actually landed. Every CAT write
/// here is a non-transmitting MIC-EQ operation and is read-back verified; nothing is changed while transmitting.
/// </summary>
internal sealed class FmMicProfileSession
{
    private readonly IRadioSession _radio;
    private readonly string _snapshotPath;
    private readonly Action<string>? _log;
    private readonly object _sync = new();
    private readonly Action<int> _settle;
    private Snapshot? _original; // the operator's MIC EQ/MIC settings as captured
    private bool _appliedAndVerified;

    /// <param name="radio">The connection that issues FM-profile-only CAT writes (SetEqFreq/SetEqLevel/SetEqBwth/SetControl("mic_eq"/"mic_gain"), read via ReadMicEq/ReadControlValue).</param>
    /// <param name="snapshotPath">Where the original-settings snapshot lives; crash recovery reads this on the next connection so the operator's values can be restored, then the file is deleted.</param>
    /// <param name="log">Safe diagnostic sink for state-change lines only — never for monitoring.</param>
    /// <param name="settle">Delay in milliseconds between a write and its read-back; defaults to <see cref="Thread.Sleep(int)"/>.</param>
    public FmMicProfileSession(IRadioSession radio, string snapshotPath, Action<string>? log = null, Action<int>? settle = null)
    {
        _radio = radio;
        _snapshotPath = snapshotPath;
        _log = log;
        _settle = settle ?? Thread.Sleep;
    }

    /// <summary>True while an original is held (the profile was applied and not yet restored).</summary>
    public bool IsActive { get { lock (_sync) return _original is not null; } }

    /// <summary>Test hook: the captured original.</summary>
    internal Snapshot? OriginalForTesting { get { lock (_sync) return _original; } }

    /// <summary>
    /// Called once the connection is established (CAT up, radio state applied): resets the per-connection apply/verify
    /// state, and recovers a crash-orphaned original from the snapshot file so this session's restore puts the
    /// operator's values — not a transient profile value — back when the FM profile exits.
    /// </summary>
    public void BeginConnection()
    {
        lock (_sync)
        {
            _appliedAndVerified = false;
            // A snapshot file left by an earlier session replaces whatever original was held, so a
            // restore after a crash writes the operator's values rather than a profile value read
            // back as "current".
            _original = LoadSnapshot();
            if (_original is not null) Log("Recovered the FM profile's saved original MIC EQ/MIC settings from a previous session.");
        }
    }

    /// <summary>
    /// Apply the FM profile through the MIC-EQ path: capture the original first (memory + file) if none is held,
    /// write only the registers/controls that differ (EQ1..3 freq/level/bandwidth to the profile targets, mic_eq on,
    /// mic_gain 10), then read back and confirm — one retry of the failed subset, one re-read. Nothing is changed while
    /// disconnected or transmitting, or when the current settings cannot be read.
    /// </summary>
    public FmMicProfileResult EnsureApplied()
    {
        lock (_sync)
        {
            // Both flags are needed: after a verified Restore the original is cleared, so the next
            // call captures and applies again rather than reporting Unchanged.
            if (_appliedAndVerified && _original is not null)
                return new FmMicProfileResult(FmMicProfileOutcome.Unchanged, "FM profile already applied.");
            if (!_radio.State.Connected)
                return new FmMicProfileResult(FmMicProfileOutcome.Unreadable, "CAT is disconnected.");
            // PTT is checked before any read or write, so a transmission never overlaps an EQ
            // change; the caller is expected to call again later.
            if (_radio.State.Ptt)
                return new FmMicProfileResult(FmMicProfileOutcome.Deferred, "Not changed while transmitting.");
            Snapshot? current = ReadCurrent();
            if (current is null) return Unreadable("before applying the FM profile");
            // Captured only when no original is held, so a second apply (for example after an
            // unverified first attempt) never overwrites the operator's values with profile values
            // already partly written.
            if (_original is null)
            {
                _original = current;
                // The file is written before the first profile write, so a crash mid-apply still
                // leaves the original on disk for BeginConnection.
                SaveSnapshot(current);
                Log($"Kept original MIC EQ {Describe(current.MicEq)}, MIC EQ {(current.MicEqOn != 0 ? "ON" : "OFF")}, MIC gain {current.MicGain}.");
            }
            // Target is MIC EQ on (1) and MIC gain 10, with the nine EQ registers from
            // FmAudioProfile.
            var target = new Snapshot(FmAudioProfile.MicEqRegisters(), 1, 10);
            var result = WriteAndVerify(current, target, "FM profile");
            // Any outcome other than Applied leaves the flag false, so the next EnsureApplied
            // re-reads and re-writes instead of returning Unchanged.
            _appliedAndVerified = result.Outcome == FmMicProfileOutcome.Applied;
            return result;
        }
    }

    /// <summary>
    /// Restore the operator's original MIC EQ/MIC settings through the same path, defer while transmitting (or when
    /// not connected), delete the snapshot, and clear the in-memory original only once the restore is read-back
    /// confirmed — an unanswered or still-differing readback keeps the original so the next CAT reconnect retries,
    /// and the snapshot file survives, so a read-back failure never forgets the operator's values.
    /// </summary>
    public FmMicProfileResult Restore(string reason)
    {
        lock (_sync)
        {
            if (_original is null) return new FmMicProfileResult(FmMicProfileOutcome.Unchanged, "Nothing to restore.");
            if (!_radio.State.Connected)
                return Keep($"CAT is disconnected ({reason}); originals kept for the next connection.");
            if (_radio.State.Ptt)
                return new FmMicProfileResult(FmMicProfileOutcome.Deferred, $"Not restored while transmitting ({reason}).");
            Snapshot? current = ReadCurrent();
            if (current is null) return Unreadable($"before restoring ({reason})");
            var result = WriteAndVerify(current, _original, "original settings");
            // On NotVerified or Unreadable the original and the snapshot file both survive, so a
            // later Restore or reconnect can retry with the operator's values.
            if (result.Outcome != FmMicProfileOutcome.Applied) return result;
            _original = null;
            _appliedAndVerified = false;
            DeleteSnapshot();
            Log($"Restored original MIC EQ/MIC settings on {reason}.");
            return new FmMicProfileResult(FmMicProfileOutcome.Restored, result.Detail);
        }
    }

    /// <summary>Write the differing registers/controls (deterministic order), re-read, confirm; retry the mismatching subset once; Applied is returned only once the read-back matches the target.</summary>
    private FmMicProfileResult WriteAndVerify(Snapshot current, Snapshot target, string what)
    {
        int writes = Write(current, target);
        // When nothing differs there is no read-back; the read that produced the current state is
        // taken as confirmation.
        if (writes == 0) return new FmMicProfileResult(FmMicProfileOutcome.Applied, $"{what} already in place (no writes).");
        Snapshot? read = null;
        for (int pass = 0; pass < 2; pass++)
        {
            // The second pass waits longer (300 ms against 150 ms) to give the retried writes more
            // time to land before the last read.
            _settle(pass == 0 ? 150 : 300);
            read = ReadCurrent();
            if (read is not null && Matches(read, target))
            {
                Log($"{what}: {writes} write(s), confirmed by readback.");
                return new FmMicProfileResult(FmMicProfileOutcome.Applied, $"{what} applied and verified ({writes} write(s)).");
            }
            // Only the first pass retries, and it diffs against the fresh read-back, so only the
            // registers still wrong are written again; the count then includes both rounds, for
            // example 4 + 1 = 5.
            if (pass == 0 && read is not null) writes += Write(read, target); // the failed subset, once
        }
        string why = read is null ? "readback unanswered" : "readback still differs";
        Log($"{what}: {why} after {writes} write(s); originals kept.");
        return new FmMicProfileResult(FmMicProfileOutcome.NotVerified, $"{what} could not be verified ({why}).");
    }

    /// <summary>Issue the differing registers/controls in deterministic order; returns the number of CAT writes issued.</summary>
    private int Write(Snapshot current, Snapshot target)
    {
        int n = 0;
        for (int band = 0; band < 3; band++)
        {
            // Registers are grouped three per band as frequency, level, bandwidth: band 2 uses
            // indexes 6, 7 and 8.
            int reg = band * 3;
            if (current.MicEq[reg] != target.MicEq[reg]) { _radio.SetEqFreq(band, target.MicEq[reg]); n++; }
            if (current.MicEq[reg + 1] != target.MicEq[reg + 1]) { _radio.SetEqLevel(band, target.MicEq[reg + 1]); n++; }
            if (current.MicEq[reg + 2] != target.MicEq[reg + 2]) { _radio.SetEqBwth(band, target.MicEq[reg + 2]); n++; }
        }
        // readBack is false because WriteAndVerify performs its own combined read-back of all
        // eleven values.
        if (current.MicEqOn != target.MicEqOn) { _radio.SetControl("mic_eq", target.MicEqOn, readBack: false); n++; }
        if (current.MicGain != target.MicGain) { _radio.SetControl("mic_gain", target.MicGain, readBack: false); n++; }
        return n;
    }

    private Snapshot? ReadCurrent()
    {
        int[]? eq = _radio.ReadMicEq();
        int? on = _radio.ReadControlValue("mic_eq");
        int? gain = _radio.ReadControlValue("mic_gain");
        // Any missing answer, or an EQ array that is not exactly nine long, makes the whole read
        // null; a partial state is never used as an original or compared against a target.
        return eq is not null && eq.Length == 9 && on is not null && gain is not null
            ? new Snapshot(eq, on.Value, gain.Value)
            : null;
    }

    private static bool Matches(Snapshot a, Snapshot b) =>
        a.MicEq.SequenceEqual(b.MicEq) && a.MicEqOn == b.MicEqOn && a.MicGain == b.MicGain;

    private FmMicProfileResult Unreadable(string when)
    {
        Log($"MIC EQ/MIC settings could not be read {when}; nothing was changed.");
        return new FmMicProfileResult(FmMicProfileOutcome.Unreadable, $"Settings could not be read {when}; nothing changed.");
    }

    private FmMicProfileResult Keep(string detail)
    {
        Log(detail);
        return new FmMicProfileResult(FmMicProfileOutcome.NotVerified, detail);
    }

    private static string Describe(int[] eq) => string.Join(" / ", Enumerable.Range(0, 3)
        .Select(b => $"EQ{b + 1} {eq[b * 3]}:{eq[b * 3 + 1]:+0;-0;0}:{eq[b * 3 + 2]}"));

    /// <summary>The 9 MIC EQ registers, the MIC EQ switch and the MIC gain, as read from or written to the radio and kept in the snapshot file.</summary>
    internal sealed record Snapshot(int[] MicEq, int MicEqOn, int MicGain);

    private Snapshot? LoadSnapshot()
    {
        try
        {
            if (!File.Exists(_snapshotPath)) return null;
            var snapshot = JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(_snapshotPath));
            // A file that deserialises without exactly nine EQ values is treated as absent, so a
            // restore never writes a short or missing register set.
            return snapshot is { MicEq.Length: 9 } ? snapshot : null;
        }
        catch (Exception ex)
        {
            Log($"FM profile original-settings file could not be read: {ex.Message}");
            return null;
        }
    }

    private void SaveSnapshot(Snapshot snapshot)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_snapshotPath)!);
            string temp = _snapshotPath + ".tmp";
            // Writing to a temporary file and then moving it over the target means a crash
            // mid-write never leaves a half-written snapshot at the real path.
            File.WriteAllText(temp, JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, _snapshotPath, overwrite: true);
        }
        catch (Exception ex) { Log($"FM profile original-settings file could not be saved (restore still works this session): {ex.Message}"); }
    }

    private void DeleteSnapshot()
    {
        try { if (File.Exists(_snapshotPath)) File.Delete(_snapshotPath); }
        catch (Exception ex) { Log($"FM profile original-settings file could not be removed: {ex.Message}"); }
    }

    private void Log(string message) => _log?.Invoke(message);
}
