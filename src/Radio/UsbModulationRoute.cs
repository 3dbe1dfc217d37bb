/*
 * Tracks which mode groups have had the USB microphone route and USB mod gain set on the radio, so
 * that work is done once per group, or once overall when per-mode profiles are off. ModeGroup
 * folds modes into groups, and one lock guards all state: prepared groups, stale groups and the
 * last gain seen per group. Prepare routes the modulation source to USB and reconciles the gain;
 * ApplyGainChange pushes a new gain to the current group and marks other affected prepared groups
 * stale, which NeedsPreparationOnModeEntry then reports. Reset clears everything for a new
 * session.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FT710Remote.Radio;

/// <summary>
/// Separate from the plain InvalidOperationException for unavailable routing, so callers can tell a
/// deferral while transmitting from a failure.
/// </summary>
internal sealed class ModulationChangeDeferredException : InvalidOperationException
{
    public ModulationChangeDeferredException(string message)
        : base(message)
    {
    }
}

internal sealed class UsbModulationRoute
{
    private readonly IRadioSession _radio;
    private readonly ModSourceSession _modSource;
    private readonly Func<int> _sharedGain;
    private readonly Func<int> _fmGain;
    private readonly Func<bool> _perModeProfiles;
    private readonly Action<string>? _log;
    private readonly object _sync = new();
    /// <summary>
    /// Groups verified this session; with per-mode profiles off, any entry stands for every mode.
    /// </summary>
    private readonly HashSet<string> _prepared = new();
    /// <summary>
    /// Prepared groups downgraded after a gain change while not current.
    /// </summary>
    private readonly HashSet<string> _stale = new();
    /// <summary>
    /// Last gain read or written per group, used to skip redundant writes.
    /// </summary>
    private readonly Dictionary<string, int> _knownGain = new();

    public const string RoutingUnavailable =
        "USB microphone routing is unavailable in this mode.";
    public const string NotWhileTransmitting =
        "Modulation settings are not changed while transmitting.";

    public UsbModulationRoute(
        IRadioSession radio,
        ModSourceSession modSource,
        Func<int> sharedGain,
        Func<int> fmGain,
        Func<bool> perModeProfiles,
        Action<string>? log = null)
    {
        _radio = radio;
        _modSource = modSource;
        _sharedGain = sharedGain;
        _fmGain = fmGain;
        _perModeProfiles = perModeProfiles;
        _log = log;
    }

    /// <summary>
    /// For example "LSB" maps to "SSB" and "RTTY-U" to "DATA"; any unlisted mode, such as CW, is
    /// its own group.
    /// </summary>
    public static string ModeGroup(string mode) => mode switch
    {
        "USB" or "LSB" => "SSB",
        "AM" or "AM-N" => "AM",
        "FM" or "FM-N" => "FM",
        "DATA-FM" => "DATA-FM",
        "DATA" or "DATA-L" or "RTTY-L" or "RTTY-U" => "DATA",
        _ => mode,
    };

    public bool IsPrepared(string mode)
    {
        lock (_sync)
        {
            return _perModeProfiles() ? _prepared.Contains(ModeGroup(mode)) : _prepared.Count > 0;
        }
    }

    /// <summary>True only on entry to a VOICE group that must be prepared but
    /// is not (fresh session, or a known-active profile edited by another
    /// client). Other groups are prepared on entry only when marked stale.</summary>
    public bool NeedsPreparationOnModeEntry(string mode)
    {
        if (!_perModeProfiles())
        {
            return false;
        }
        var group = ModeGroup(mode);
        lock (_sync)
        {
            // SSB and FM need preparation on their first entry; other groups only once marked
            // stale.
            return !_prepared.Contains(group)
                && (group is "SSB" or "FM" || _stale.Contains(group));
        }
    }

    /// <summary>Drops verified state so a new session (including a USB
    /// replug) prepares and reads gains from scratch.</summary>
    public void Reset()
    {
        lock (_sync)
        {
            _prepared.Clear();
            _stale.Clear();
            _knownGain.Clear();
        }
    }

    public void Prepare(string mode)
    {
        var perMode = _perModeProfiles();
        var group = ModeGroup(mode);
        lock (_sync)
        {
            if (perMode ? _prepared.Contains(group) : _prepared.Count > 0)
            {
                return;
            }
            // Only the per-mode path refuses while transmitting; shared mode prepares regardless.
            if (perMode && _radio.State.Ptt)
            {
                throw new ModulationChangeDeferredException(NotWhileTransmitting);
            }
            // Short-circuits, so gain is not touched if routing fails; on any failure the group
            // stays unprepared and the next call retries.
            if (!_modSource.ApplyUsb(mode) || !ApplyGain(mode, group, perMode))
            {
                throw new InvalidOperationException(RoutingUnavailable);
            }
            _prepared.Add(group);
            _stale.Remove(group);
        }
    }

    public bool ApplyGainChange(string currentMode, bool fmGainChanged)
    {
        if (!_perModeProfiles())
        {
            return false;
        }
        var current = ModeGroup(currentMode);
        lock (_sync)
        {
            // Other affected groups are downgraded so they are verified on
            // their next entry.
            foreach (var group in _prepared
                .Where(g => g != current && Affected(g, fmGainChanged))
                .ToArray())
            {
                _prepared.Remove(group);
                _stale.Add(group);
            }
            if (!_prepared.Contains(current) || !Affected(current, fmGainChanged))
            {
                return false;
            }
            // While transmitting, the current group is downgraded instead of written, so its next
            // entry re-prepares it.
            if (_radio.State.Ptt)
            {
                _prepared.Remove(current);
                _stale.Add(current);
                return false;
            }
            var gain = TargetGain(currentMode);
            if (_knownGain.TryGetValue(current, out var known) && known == gain)
            {
                return false;
            }
            // A failed write leaves the group prepared and its remembered gain unchanged.
            if (!_radio.SetUsbModGain(gain, currentMode))
            {
                return false;
            }
            _knownGain[current] = gain;
            Log($"USB MOD GAIN for {currentMode} set to {gain}.");
            return true;
        }
    }

    /// <summary>
    /// An FM gain change affects only FM; a shared gain change affects every group but FM and
    /// DATA-FM.
    /// </summary>
    private static bool Affected(string group, bool fmGainChanged)
        => group != "DATA-FM" && (group == "FM") == fmGainChanged;

    /// <summary>
    /// Clamped to 0-100, so 130 becomes 100; modes covered by the FM audio profile take the FM
    /// gain.
    /// </summary>
    private int TargetGain(string mode)
        => Math.Clamp(FmAudioProfile.AppliesTo(mode) ? _fmGain() : _sharedGain(), 0, 100);

    private bool ApplyGain(string mode, string group, bool perMode)
    {
        if (!perMode)
        {
            // Shared mode writes without reading back or recording a known gain.
            return _radio.SetUsbModGain(_sharedGain(), mode);
        }
        // DATA-FM is left entirely unchanged until its microphone path is
        // deliberately verified.
        if (group == "DATA-FM")
        {
            Log("DATA-FM USB MOD GAIN left unchanged (DATA-FM is excluded until verified).");
            return true;
        }

        var target = TargetGain(mode);
        // One retry when the first read returns nothing.
        var observed = _radio.ReadUsbModGain(mode) ?? _radio.ReadUsbModGain(mode);
        if (observed is null)
        {
            Log($"USB MOD GAIN for {mode} could not be read; left unchanged (wanted {target}).");
            // An unreadable gain still counts as prepared but records no known gain, so a later
            // ApplyGainChange will write.
            return true;
        }
        if (observed == target)
        {
            // A matching value is remembered without writing.
            _knownGain[group] = target;
            return true;
        }
        if (!_radio.SetUsbModGain(target, mode))
        {
            return false;
        }
        _knownGain[group] = target;
        Log($"USB MOD GAIN for {mode} changed {observed} -> {target}.");
        return true;
    }

    private void Log(string message) => _log?.Invoke(message);
}
