/*
 * Memory slot storage and recall, COM port selection, audio endpoint discovery and persistence,
 * remote setup navigation and the microphone and radio RX level tests for the main view model.
 * Memory writes save the whole slot list through `_memoryStore` before the slot view model
 * changes. Audio rescans rebuild the bound device collections in place while
 * `_refreshingAudioDevices` is set, which makes `SaveAudioPreferences` and
 * `RestartListeningOutput` return early. After the flag clears, the rescan runs automatic FT-710
 * binding, endpoint validation and preference saving in that order, and pushes the chosen ids to
 * the RX, TX and remote media services. Remote setup picks a step from the connection and hosting
 * state, then switches between client and station mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using FT710Remote.Audio;
using FT710Remote.Cat;
using FT710Remote.Radio;
using FT710Remote.Remote;

namespace FT710Remote.ViewModels;

/// <summary>
/// Binding state for the FT-710 panel UI.
/// </summary>
public sealed partial class MainViewModel : INotifyPropertyChanged
{
    private void SaveMemory(object? parameter)
    {
        // The command's CanExecute check is repeated here, so a direct call cannot bypass it. Only
        // a `MemorySlotViewModel` parameter is accepted.
        if (!SaveMemoryCommand.CanExecute(parameter) || parameter is not MemorySlotViewModel slot) return;
        // Only USB and LSB store a passband. Any other mode, for example CW, saves null for both
        // width and shift. In USB, a `FilterIdx` outside 0 to 23 (say 30) is saved as a null width
        // while the IF shift is still kept.
        var usesPassband = _state.Mode is "USB" or "LSB";
        WriteMemory(slot, new MemoryChannel(
            ActiveVfoHz!.Value,
            _state.Mode!,
            usesPassband ? _state.FilterIdx is >= 0 and <= 23 ? _state.FilterIdx : null : null,
            usesPassband ? _state.IfShiftHz : null));
    }

    /// <summary>
    /// Replaces one slot's channel. The saved set is built by swapping the new channel in by
    /// reference, so every other slot is written back unchanged.
    /// </summary>
    private void WriteMemory(MemorySlotViewModel slot, MemoryChannel channel)
    {
        // Nothing is written before the store has loaded, or for a slot that is not one of
        // `Memories`, such as a radio memory.
        if (!_memoryStoreReady || !Memories.Contains(slot)) return;
        // Persist the complete set of slots.
        var updated = Memories.Select(m => ReferenceEquals(m, slot) ? channel : m.Channel).ToArray();
        try
        {
            // The store is saved before the slot is updated. If the write throws, the slot keeps
            // its old channel and the UI never shows data that is not on disk.
            _memoryStore.Save(updated);
            slot.Apply(channel);
            // An overwritten slot stops being the recalled memory. `RefreshMemorySelection` then
            // recomputes which slot, if any, is flagged current.
            if (ReferenceEquals(_preferredMemory, slot)) _preferredMemory = null;
            RefreshMemorySelection();
            // Refreshes CanExecute on the commands, because their enabled state can depend on the
            // slot contents.
            CommandManager.InvalidateRequerySuggested();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file access errors are caught and shown. Any other exception propagates to the
            // caller.
            MessageBox.Show("The memory could not be saved.\n\n" + ex.Message, "FT-710 Memories",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Tests redirect persistence away from the current user's settings file.</summary>
    internal void UseMemoryStoreForTests(string path)
    {
        // `Load` must return at least `Memories.Count` entries, or the indexing below throws.
        _memoryStore = new MemoryStore(path);
        var loaded = _memoryStore.Load();
        for (var i = 0; i < Memories.Count; i++) Memories[i].Apply(loaded[i]);
        _preferredMemory = null;
        RefreshMemorySelection();
    }

    /// <summary>Recall writes exactly what this PC saved. Without a complete memory there is no action.</summary>
    public void RecallMemory(MemorySlotViewModel slot)
    {
        // Recall is ignored while disconnected, transmitting, during a pending passband change, or
        // for a slot that fails `IsMemorySlot`.
        if (!IsConnected || IsTx || _svc.ReceivePassbandBusy || !IsMemorySlot(slot)) return;
        if (slot.Channel is not { } channel) return;
        // The mode is set before tuning, so the frequency lands in the saved mode when the radio
        // allows that mode change.
        if (CanSetMemoryMode(channel)) _svc.SetMode(channel.Mode);
        TuneAndCenterScope(SelectedVfo, channel.FrequencyHz);
        // The width and shift are queued only for USB and LSB channels that stored at least one of
        // them. Other recalls leave the receive passband untouched.
        if (channel.Mode is "USB" or "LSB" && (channel.ReceiveWidthIndex.HasValue || channel.ShiftHz.HasValue))
            // Apply after the frequency and mode are committed.
            _svc.QueueReceivePassband(channel.ReceiveWidthIndex, channel.ShiftHz);
        // Remember the recalled slot as the current memory.
        _preferredMemory = slot;
        // `_preferredMemory` is set first, so the refresh can flag this slot if the radio state
        // already matches.
        RefreshMemorySelection();
    }

    /// <summary>
    /// Keeps at most one slot flagged as current, across both the PC memories and the radio
    /// memories, because flags are set by reference equality with a single object.
    /// </summary>
    private void RefreshMemorySelection()
    {
        // A slot stays current only while the radio still sits on its frequency and mode.
        bool Matches(MemorySlotViewModel slot) =>
            IsConnected
            && slot.Channel is { } channel
            && channel.FrequencyHz == ActiveVfoHz
            && channel.Mode == _state.Mode;
        // Once the radio is retuned, switched to another mode or disconnected, the recalled slot
        // is forgotten for good. Returning to the same frequency later does not restore the flag.
        if (_preferredMemory is not null && !Matches(_preferredMemory)) _preferredMemory = null;

        var current = _preferredMemory;
        foreach (var channel in Memories) channel.IsCurrent = ReferenceEquals(channel, current);
        foreach (var channel in RadioMemories) channel.IsCurrent = ReferenceEquals(channel, current);
    }

    /// <summary>Rescans the COM ports and picks the CAT and CW keying ports.</summary>
    public void RefreshPorts()
    {
        // A previously selected device wins over the saved preference. The saved port is used only
        // when nothing is selected, for example on first scan.
        var previousPort = SelectedPort?.Device ?? _catPreferences.Port;
        Ports.Clear();
        foreach (var p in PortDiscovery.Find()) Ports.Add(p);
        // The collection is cleared and refilled in place, so bindings keep the same `Ports`
        // instance.
        SelectedPort = PortDiscovery.ChooseCatPort(Ports, previousPort);

        // Keying ports: a "none" choice followed by every port other than the CAT port.
        var savedCwPort = _cwKeyingPortPreferences.Port;
        // The CAT port is left out of the keying list by device name, ignoring case. The same port
        // therefore cannot be chosen for both CAT and CW keying.
        CwKeyingPorts.Clear();
        CwKeyingPorts.Add(ComPortInfo.NoCwKeyingPort);
        foreach (var port in Ports.Where(p => !string.Equals(p.Device, SelectedPort?.Device, StringComparison.OrdinalIgnoreCase)))
            CwKeyingPorts.Add(port);
        ComPortInfo? first;
        // A saved "NONE", in any casing, keeps keying disabled even when suitable ports exist.
        if (string.Equals(savedCwPort, "NONE", StringComparison.OrdinalIgnoreCase))
            first = ComPortInfo.NoCwKeyingPort;
        else
        {
            // A saved port is restored only if it is still listed, is a real port and is not
            // flagged as belonging to another radio. For example, a saved "com5" matches a listed
            // COM5.
            first = CwKeyingPorts.FirstOrDefault(p =>
                p.Role != "none" && !p.OtherRadio
                && string.Equals(p.Device, savedCwPort, StringComparison.OrdinalIgnoreCase));
            first ??= PortDiscovery.ChooseStandardPort(CwKeyingPorts);
            // As a last resort no port is picked automatically when several radios are present.
            // Otherwise the first port with the "ptt" role is used, then the first real port that
            // is not Bluetooth.
            first ??= PortDiscovery.MultipleRadios(Ports)
                ? ComPortInfo.NoCwKeyingPort
                : CwKeyingPorts.FirstOrDefault(p => p.Role == "ptt")
                  ?? CwKeyingPorts.FirstOrDefault(p => p.Role != "none" && !p.Bluetooth);
        }
        // `first` can still be null here when the list holds only the "none" entry and no fallback
        // matched.
        SelectedCwKeyingPort = first;
        OnChanged(nameof(CatDetectionStatus));
        OnChanged(nameof(ScopeDetectionStatus));
    }

    private void SaveCatPreferences()
    {
        // With nothing selected, the saved port becomes null.
        _catPreferences.Port = SelectedPort?.Device;
        _catPreferences.Baud = SelectedBaud;
        _catPreferences.Save();
    }

    /// <summary>
    /// Full rescan of every audio endpoint list. The flag stops selection setters and preference
    /// saving from reacting while collections are half rebuilt.
    /// </summary>
    public void RefreshAudioDevices()
    {
        _refreshingAudioDevices = true;
        try
        {
            RefreshMicrophoneDevices();
            Replace(Speakers, AudioDeviceCatalog.Speakers());
            Replace(RadioAudioInputs, AudioDeviceCatalog.RadioInputs(_audioPreferences.RadioHardwareContainerId));
            Replace(RadioAudioOutputs, AudioDeviceCatalog.RadioOutputs(_audioPreferences.RadioHardwareContainerId));
            // The listening choices are the speakers, minus FT-710 endpoints and anything
            // `IsRadioUsb` classifies as radio USB audio by name. The speaker selection itself is
            // still picked from the full `Speakers` list.
            Replace(ListeningDevices, Speakers.Where(s => !s.IsFt710 && !AudioDeviceCatalog.IsRadioUsb(s.Name)).ToArray());
            // Backing fields are assigned directly, bypassing the property setters. The change
            // notifications are raised by hand below.
            _selectedSpeaker = PickListening(Speakers, _audioPreferences.SpeakerId, _audioPreferences.SpeakerName);
            _selectedRadioInput = Pick(RadioAudioInputs, _audioPreferences.RadioInputId, _audioPreferences.RadioInputName,
                "Saved radio RX endpoint unavailable (fallback in use)");
            _selectedRadioOutput = Pick(RadioAudioOutputs, _audioPreferences.RadioOutputId, _audioPreferences.RadioOutputName,
                "Saved radio TX endpoint unavailable (fallback in use)");
            OnChanged(nameof(SelectedMicrophone));
            OnChanged(nameof(SelectedSpeaker));
            OnChanged(nameof(SelectedRadioInput));
            OnChanged(nameof(SelectedRadioOutput));
            OnChanged(nameof(RadioAudioDetectionStatus));
            OnChanged(nameof(MicrophoneDetectionStatus));
            OnChanged(nameof(SpeakerDetectionStatus));
            AudioSetupChanged();
            SaveAudioPreferences();
        }
        finally { _refreshingAudioDevices = false; }
        // Runs only after the flag clears, so an automatic repair can save. Auto-binding comes
        // before validation, so the endpoints that get validated are the ones just chosen.
        TryAutoFixRadioAudio(false);
        ValidateSelectedRadioEndpoints();
        ApplyAudioDevicePreferences();
        SaveAudioPreferences();
    }

    /// <summary>
    /// Builds the microphone list and resolves the saved microphone from its id, name, container,
    /// instance and hardware ids.
    /// </summary>
    private void RefreshMicrophoneDevices()
    {
        Replace(Microphones, AudioDeviceCatalog.Microphones());
        _pcMicrophoneResolution = AudioDeviceCatalog.ResolveUserMicrophone(
            Microphones, _audioPreferences.MicrophoneId, _audioPreferences.MicrophoneName,
            _audioPreferences.MicrophoneContainerId, _audioPreferences.MicrophoneDeviceInstanceId,
            _audioPreferences.MicrophoneHardwareDeviceId);
        _selectedMicrophone = _pcMicrophoneResolution.Endpoint;
        // If resolution fails but an id was saved, a placeholder with that id is added. The saved
        // choice stays visible instead of silently switching microphones.
        if (_selectedMicrophone == null && !string.IsNullOrWhiteSpace(_audioPreferences.MicrophoneId))
        {
            _selectedMicrophone = new AudioEndpointInfo(_audioPreferences.MicrophoneId,
                "Saved microphone unavailable: " + (_audioPreferences.MicrophoneName ?? _audioPreferences.MicrophoneId),
                true);
            Microphones.Add(_selectedMicrophone);
        }
        // The user list leaves out FT-710 endpoints, so the radio's own audio is not offered as a
        // PC microphone.
        Replace(UserMicrophones, Microphones.Where(device => !device.IsFt710).ToArray());
        OnChanged(nameof(SelectedMicrophone));
        VoiceKeyer?.RefreshMicrophoneState();
    }

    /// <summary>Voice keyer-only microphone discovery. A radio setup rescan never changes this preference.</summary>
    private void RefreshVoiceKeyerMicrophoneDevices()
    {
        // Skipped while another rescan is running or the voice keyer is busy, so the device list
        // does not change under an active keyer.
        if (_refreshingAudioDevices || !VoiceKeyer.IsIdle) return;
        // The saved id and name are captured before the rescan, to detect whether resolution
        // changed them.
        var previousId = _audioPreferences.MicrophoneId;
        var previousName = _audioPreferences.MicrophoneName;
        _refreshingAudioDevices = true;
        try
        {
            RefreshMicrophoneDevices();
            OnChanged(nameof(MicrophoneDetectionStatus));
            AudioSetupChanged();
        }
        finally { _refreshingAudioDevices = false; }
        // Preferences are written only when the resolved endpoint's id (ordinal) or name (current
        // culture) differs from what was saved. An unchanged rescan writes nothing. The save has
        // to happen after the flag is cleared, because `SaveAudioPreferences` returns early while
        // it is set.
        var resolved = _pcMicrophoneResolution.Endpoint;
        if (resolved is not null
            && (!string.Equals(previousId, resolved.Id, StringComparison.Ordinal)
                || !string.Equals(previousName, resolved.Name, StringComparison.CurrentCulture)))
            SaveAudioPreferences();
    }

    /// <summary>
    /// Refills the collection in place, so bindings keep the same instance and see a reset followed
    /// by adds.
    /// </summary>
    private static void Replace(ObservableCollection<AudioEndpointInfo> target, IReadOnlyList<AudioEndpointInfo> source)
    {
        target.Clear();
        foreach (var item in source) target.Add(item);
    }

    /// <summary>
    /// Returns the endpoint whose id equals the saved id exactly. With no saved id it returns the
    /// first device, or null when the list is empty.
    /// </summary>
    private static AudioEndpointInfo? Pick(ObservableCollection<AudioEndpointInfo> devices, string? preferredId,
        string? preferredName, string unavailableLabel)
    {
        if (string.IsNullOrWhiteSpace(preferredId)) return devices.FirstOrDefault();
        var match = devices.FirstOrDefault(device => device.Id == preferredId);
        if (match != null) return match;

        // A saved device may be temporarily unavailable. Keep it visible as a selected option so the
        // radio and laptop audio controls never fall back to another endpoint without an explicit user choice.
        var unavailable = new AudioEndpointInfo(preferredId, unavailableLabel +
            (string.IsNullOrWhiteSpace(preferredName) ? "" : ": " + preferredName), IsUnavailable: true);
        devices.Add(unavailable);
        return unavailable;
    }

    private void ValidateSelectedRadioEndpoints()
    {
        ValidateSelectedRadioInput();
        ValidateSelectedRadioOutput();
        AudioSetupChanged();
    }

    /// <summary>
    /// Records the selected radio input as validated only when it is an available, non-FT-710
    /// endpoint whose name `IsRadioUsb` accepts. Otherwise the validated id stays null.
    /// </summary>
    private void ValidateSelectedRadioInput()
    {
        _validatedRadioInputId = null;
        var input = SelectedRadioInput;
        if (input == null || input.IsUnavailable || input.IsFt710 || !AudioDeviceCatalog.IsRadioUsb(input.Name)) return;
        // An endpoint the running service already opened counts as validated.
        if (string.Equals(_audio.ResolvedRadioInputDeviceId, input.Id, StringComparison.Ordinal)
            || AudioEndpointValidator.ValidateCapture(input.Id) is null)
            _validatedRadioInputId = input.Id;
    }

    /// <summary>
    /// Mirrors the input check for the transmit endpoint, using the TX service's resolved id and a
    /// render probe.
    /// </summary>
    private void ValidateSelectedRadioOutput()
    {
        _validatedRadioOutputId = null;
        var output = SelectedRadioOutput;
        if (output == null || output.IsUnavailable || output.IsFt710 || !AudioDeviceCatalog.IsRadioUsb(output.Name)) return;
        if (string.Equals(_txAudio.ResolvedRadioOutputDeviceId, output.Id, StringComparison.Ordinal)
            || AudioEndpointValidator.ValidateRender(output.Id) is null)
            _validatedRadioOutputId = output.Id;
    }


    /// <summary>
    /// Same as `Pick` for the speaker, except that an empty saved id falls back to the catalog's
    /// default listening device rather than the first entry.
    /// </summary>
    private static AudioEndpointInfo? PickListening(ObservableCollection<AudioEndpointInfo> devices,
        string? id, string? name)
    {
        if (string.IsNullOrWhiteSpace(id)) return AudioDeviceCatalog.DefaultListeningDevice(devices);
        var match = devices.FirstOrDefault(device => device.Id == id);
        if (match != null) return match;
        var unavailable = new AudioEndpointInfo(id, "Saved speaker unavailable (fallback in use)" +
            (string.IsNullOrWhiteSpace(name) ? "" : ": " + name), IsUnavailable: true);
        devices.Add(unavailable);
        return unavailable;
    }

    /// <summary>Applies a radio-allocation decision programmatically, never as a user choice.</summary>
    private void AssignRadioInputAuto(AudioEndpointInfo endpoint)
    {
        // The flag is raised only while the setter runs, so the setter can tell this assignment
        // from a user choice. The `finally` block clears it even if the setter throws.
        _applyingAutoRadio = true;
        try { SelectedRadioInput = endpoint; }
        finally { _applyingAutoRadio = false; }
        // Cleared after the assignment, so a later `DecideRadioEndpoint` call treats this endpoint
        // as automatic, not manual.
        _audioPreferences.RadioInputManual = false;
    }

    private void AssignRadioOutputAuto(AudioEndpointInfo endpoint)
    {
        _applyingAutoRadio = true;
        try { SelectedRadioOutput = endpoint; }
        finally { _applyingAutoRadio = false; }
        _audioPreferences.RadioOutputManual = false;
    }

    /// <summary>
    /// Binds the detected FT-710 receive and transmit endpoints. A manual choice that differs only raises
    /// a warning unless the repair is forced.
    /// </summary>
    private bool TryAutoFixRadioAudio(bool force)
    {
        // The warning is cleared on every run, so a stale mismatch message disappears when the
        // radio is no longer detected as ready.
        var detection = AudioDeviceCatalog.DetectFt710(RadioAudioInputs, RadioAudioOutputs);
        RadioMismatchWarning = null;
        var repaired = false;

        if (detection.Kind == Ft710AudioDetectionKind.Ready)
        {
            RememberValidatedRadioIdentity(detection);
            var warnings = new List<string>();

            // Forcing skips the decision and repairs both directions. Otherwise
            // `DecideRadioEndpoint` weighs the current selection, the detected endpoint and
            // whether the user chose manually.
            var inputDecision = force
                ? RadioEndpointDecision.Repair
                : AudioDeviceCatalog.DecideRadioEndpoint(SelectedRadioInput, detection.Input!, _audioPreferences.RadioInputManual);
            if (inputDecision == RadioEndpointDecision.Repair)
            {
                AssignRadioInputAuto(detection.Input!);
                repaired = true;
            }
            else if (inputDecision == RadioEndpointDecision.WarnManual)
                warnings.Add($"Radio RX is set to “{SelectedRadioInput!.Name}”, but the FT-710 receive audio is “{detection.Input!.Name}”.");

            var outputDecision = force
                ? RadioEndpointDecision.Repair
                : AudioDeviceCatalog.DecideRadioEndpoint(SelectedRadioOutput, detection.Output!, _audioPreferences.RadioOutputManual);
            if (outputDecision == RadioEndpointDecision.Repair)
            {
                AssignRadioOutputAuto(detection.Output!);
                repaired = true;
            }
            else if (outputDecision == RadioEndpointDecision.WarnManual)
                warnings.Add($"Radio TX is set to “{SelectedRadioOutput!.Name}”, but the FT-710 transmit audio is “{detection.Output!.Name}”.");

            if (warnings.Count > 0)
                RadioMismatchWarning = string.Join("\n", warnings) + "\nPress Fix to use the FT-710, or keep your choice.";
            if (repaired) _audio.Note("FT-710 radio audio endpoints bound automatically");
        }

        // These notifications are raised whether or not detection succeeded, because the warning
        // was reset above.
        foreach (var property in new[] {
            nameof(RadioMismatchWarning), nameof(HasRadioMismatch), nameof(CanFixRadioAudio),
            nameof(RadioAudioHeadline) }) OnChanged(property);

        // Saving is done only after a repair. During `RefreshAudioDevices` the flag is already
        // clear by this point, so the save takes effect.
        if (repaired)
        {
            AudioSetupChanged();
            SaveAudioPreferences();
        }
        // A forced call reports whether the FT-710 was detected as ready, even if both endpoints
        // were already correct. An unforced call reports whether anything changed. For example, a
        // forced call with no radio returns false and changes no selection.
        return force ? detection.Kind == Ft710AudioDetectionKind.Ready : repaired;
    }

    /// <summary>Stores the stable USB-audio container separately from the changeable endpoint ids.</summary>
    private void RememberValidatedRadioIdentity(Ft710AudioDetection detection)
    {
        // Requires both a receive and a transmit endpoint in the detection result.
        if (detection.Input is not { } input || detection.Output is not { } output) return;
        // Never promote a coincidental shared container to a device identity. An exact hardware match
        // must identify the radio before either value is remembered.
        if (input.MatchKind != AudioEndpointMatchKind.ExactHardware
            && output.MatchKind != AudioEndpointMatchKind.ExactHardware) return;
        // The container is stored only when both endpoints report the same non-blank container,
        // compared ignoring case.
        if (!string.IsNullOrWhiteSpace(input.ContainerId)
            && string.Equals(input.ContainerId, output.ContainerId, StringComparison.OrdinalIgnoreCase))
            _audioPreferences.RadioHardwareContainerId = input.ContainerId;
        // The hardware id prefers the input's, then the output's, then keeps the saved value. It
        // can update even when the containers differ.
        _audioPreferences.RadioHardwareDeviceId = input.HardwareDeviceId
            ?? output.HardwareDeviceId
            ?? _audioPreferences.RadioHardwareDeviceId;
    }

    /// <summary>Opens the audio setup view with freshly scanned devices.</summary>
    private void OpenAudioSetup()
    {
        // The previous action message is cleared before the rescan, so it is not shown against a
        // new device list.
        AudioActionMessage = null;
        RefreshAudioDevices();
        IsAudioSetupView = true;
    }

    /// <summary>Opens the remote setup view at the given step, or at the one that fits the current state.</summary>
    private void OpenRemoteSetup(string? step = null)
    {
        RefreshPorts();
        // An explicit non-empty step wins. Otherwise the priority is: connected client, then
        // direct hosting, then relay hosting, then the choose step. For example, with no step, no
        // connection and direct hosting on, the target is "hostDirect".
        var target = step is { Length: > 0 } ? step
            : RemoteConnected ? "client"
            : DirectHostingEnabled ? "hostDirect"
            : RemoteHostingEnabled ? "hostRelay"
            : "choose";
        NavigateRemoteSetup(target);
        IsRemoteSetupView = true;
    }

    /// <summary>Client steps enter client mode, host steps enter station mode; other steps are shown as they are.</summary>
    private void NavigateRemoteSetup(string step)
    {
        switch (step)
        {
            // Both client steps land on "client". The requested step name itself is not kept.
            case "clientDirect":
            case "client":
                EnterClientMode();
                break;
            case "hostChoose":
            case "hostRelay":
            case "hostDirect":
            case "catShare":
                EnterStationMode(step);
                break;
            default:
                // Steps that need no mode change, such as "choose", are shown as given, without
                // touching `IsRemoteMode`.
                RemoteSetupStep = step;
                CommandManager.InvalidateRequerySuggested();
                break;
        }
    }

    private void EnterClientMode()
    {
        IsRemoteMode = true;
        RemoteSetupStep = "client";
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Connects as a client to a saved station, or to the manually entered address when none is chosen.
    /// </summary>
    private async Task ConnectDirectClientAsync(DirectSavedStation? station)
    {
        IsRemoteMode = true;
        // The setter may not take the value, so it is read back. If client mode did not take
        // effect, nothing connects.
        if (!IsRemoteMode)
        {
            return;
        }
        if (station is { Internet: true })
        {
            // Internet stations connect through the relay.
            UseDirectRemote = false;
            // The rejoin station is set only for the duration of the connect. The `finally` block
            // clears it even if the connect throws.
            _rejoinStation = station;
            try { await ConnectRemoteAsync(); } finally { _rejoinStation = null; }
            NotifyRemoteProperties();
            return;
        }
        // Other stations and manual addresses connect directly.
        UseDirectRemote = true;
        if (station != null) SelectedDirectStation = station;
        else
        {
            // Clearing the selection resets the editor, so the typed address is restored afterwards.
            var host = DirectHost;
            var port = DirectPort;
            SelectedDirectStation = null;
            DirectHost = host;
            DirectPort = port;
        }
        await ConnectRemoteAsync();
        NotifyRemoteProperties();
    }

    /// <summary>Leaves client mode and shows the given host step.</summary>
    private void EnterStationMode(string step)
    {
        // Leaving client mode may be refused; then the current step stays.
        IsRemoteMode = false;
        // The setter's result is read back. If client mode stayed on, only the commands are
        // refreshed and the step is left unchanged.
        if (IsRemoteMode)
        {
            CommandManager.InvalidateRequerySuggested();
            return;
        }
        UseDirectRemote = false;
        RemoteSetupStep = step;
        // Firewall status is refreshed only for the direct hosting step.
        if (step == "hostDirect") RefreshFirewallStatus();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Starts relay hosting and makes sure a share code exists.</summary>
    private async Task StartEasyRemoteAsync()
    {
        RemoteSetupStep = "hostRelay";
        // Hosting is enabled only if it is off, so an already running host is not toggled again.
        if (!RemoteHostingEnabled) RemoteHostingEnabled = true;
        // A new share code is requested only when none exists, so an existing code is reused.
        if (RemoteShareCode.Length == 0) await GenerateRemoteCodeAsync();
        NotifyRemoteProperties();
    }

    /// <summary>Client-side counterpart: connect once through the relay.</summary>
    private async Task ConnectEasyClientAsync()
    {
        // The rejoin station is cleared, so this relay connect carries no saved station.
        _rejoinStation = null;
        UseDirectRemote = false;
        IsRemoteMode = true;
        await ConnectRemoteAsync();
        NotifyRemoteProperties();
    }

    private void SaveAudioPreferences()
    {
        // Does nothing while a rescan is rebuilding the lists. Callers that refresh under the flag
        // save again after clearing it.
        if (_refreshingAudioDevices) return;
        // Captured before `SaveEndpoint` overwrites the id. It is needed to tell whether the
        // selected microphone is the same endpoint as before.
        var previousMicrophoneId = _audioPreferences.MicrophoneId;
        (_audioPreferences.MicrophoneId, _audioPreferences.MicrophoneName) =
            SaveEndpoint(SelectedMicrophone, _audioPreferences.MicrophoneId, _audioPreferences.MicrophoneName);
        // Identity fields are updated only for a real, non-FT-710 microphone. A placeholder leaves
        // the saved identity alone.
        if (SelectedMicrophone is { IsUnavailable: false, IsFt710: false } microphone)
        {
            // Saved identities the endpoint no longer reports are kept only while it is still the same endpoint.
            var sameEndpoint = string.Equals(previousMicrophoneId, microphone.Id, StringComparison.Ordinal);
            // Each identity prefers what the endpoint reports now. The old saved value survives
            // only for the same endpoint id. For example, switching from mic A to mic B when B
            // reports no container stores null, not A's container.
            _audioPreferences.MicrophoneContainerId = microphone.ContainerId ?? (sameEndpoint ? _audioPreferences.MicrophoneContainerId : null);
            // The instance id falls back to the parent device id before any saved value.
            _audioPreferences.MicrophoneDeviceInstanceId = microphone.DeviceInstanceId ?? microphone.ParentDeviceId ?? (sameEndpoint ? _audioPreferences.MicrophoneDeviceInstanceId : null);
            _audioPreferences.MicrophoneHardwareDeviceId = microphone.HardwareDeviceId ?? (sameEndpoint ? _audioPreferences.MicrophoneHardwareDeviceId : null);
            // After an explicit selection, the resolution is marked as an exact endpoint match.
            _pcMicrophoneResolution = new PcMicrophoneResolution(microphone,
                PcMicrophoneResolutionKind.ExactEndpoint,
                "Using the selected PC microphone.");
        }
        (_audioPreferences.SpeakerId, _audioPreferences.SpeakerName) =
            SaveEndpoint(SelectedSpeaker, _audioPreferences.SpeakerId, _audioPreferences.SpeakerName);
        (_audioPreferences.RadioInputId, _audioPreferences.RadioInputName) =
            SaveEndpoint(SelectedRadioInput, _audioPreferences.RadioInputId, _audioPreferences.RadioInputName);
        (_audioPreferences.RadioOutputId, _audioPreferences.RadioOutputName) =
            SaveEndpoint(SelectedRadioOutput, _audioPreferences.RadioOutputId, _audioPreferences.RadioOutputName);
        // Services are updated after the file is saved, so they receive the ids just stored.
        _audioPreferences.Save();
        ApplyAudioDevicePreferences();
        VoiceKeyer?.RefreshMicrophoneState();
    }

    /// <summary>
    /// Returns the id and name to store. The id always follows the selection, while the name is
    /// kept or replaced by the rules below.
    /// </summary>
    private static (string? Id, string? Name) SaveEndpoint(AudioEndpointInfo? selected, string? savedId, string? savedName)
    {
        // Keep the saved preference intact when no device is selected.
        if (selected == null) return (savedId, savedName);
        // The name is refreshed only from an available device, and only when no name was saved or
        // the id changed. A placeholder therefore keeps the real saved name rather than its
        // "unavailable" label. For example, placeholder "X" with saved name "Desk Mic" returns
        // ("X", "Desk Mic").
        if (!selected.IsUnavailable && (savedName == null || !string.Equals(savedId, selected.Id, StringComparison.Ordinal)))
            savedName = selected.Name;
        return (selected.Id, savedName);
    }

    /// <summary>
    /// Pushes the current selections to the RX and TX audio services. The radio input id goes to
    /// both services.
    /// </summary>
    private void ApplyAudioDevicePreferences()
    {
        _audio.RadioInputDeviceId = SelectedRadioInput?.Id;
        _audio.RadioHardwareContainerId = _audioPreferences.RadioHardwareContainerId;
        _audio.SpeakerDeviceId = SelectedSpeaker?.Id;
        _txAudio.MicrophoneDeviceId = SelectedMicrophone?.Id;
        _txAudio.RadioInputDeviceId = SelectedRadioInput?.Id;
        _txAudio.RadioOutputDeviceId = SelectedRadioOutput?.Id;
        _txAudio.RadioHardwareContainerId = _audioPreferences.RadioHardwareContainerId;
        // The field is read once into a local, so the null check and both uses act on the same
        // instance.
        var media = _remoteMedia;
        if (media is not null)
        {
            // The remote media session follows the same microphone and speaker choice.
            media.MicrophoneDeviceId = SelectedMicrophone?.Id;
            media.SetSpeakerDevice(SelectedSpeaker?.Id);
        }
    }

    /// <summary>Applies a newly selected output endpoint; a running local listening stream is stopped.</summary>
    private void RestartListeningOutput()
    {
        // Skipped during a rescan, because the rescan applies preferences itself when it finishes.
        if (_refreshingAudioDevices) return;
        ApplyAudioDevicePreferences();
        // A running listening stream is stopped, not restarted. The new output takes effect only
        // when listening starts again.
        if (_audioRunning)
        {
            _audio.Stop();
            _audioRunning = false;
            UpdateAudioRouting();
            OnChanged(nameof(AudioStatus));
        }
    }

    /// <summary>
    /// Starts or stops the local level test of the microphone used for transmission.
    /// </summary>
    private void ToggleMicrophoneTest()
    {
        // A running test is stopped. Otherwise a plan decides how to capture, based on the
        // resolved microphone and the state of TX audio.
        if (_microphoneMonitor.IsRunning)
        {
            _microphoneMonitor.Stop();
        }
        else
        {
            var plan = MicrophoneLevelMonitor.Plan(_pcMicrophoneResolution.Endpoint, _txAudio.IsRunning,
                _txAudio.ResolvedMicrophoneDeviceId);
            switch (plan.Kind)
            {
                // The TX capture's level and callbacks are read through delegates, so the monitor
                // always sees the live values and knows when that capture stops.
                case MicrophoneTestCaptureKind.ExistingTxCapture:
                    // Reuse the running TX capture instead of opening the endpoint a second time.
                    _microphoneMonitor.StartFromExistingCapture(plan.EndpointId!, () => _txAudio.Level,
                        () => _txAudio.CaptureCallbacks, () => _txAudio.IsRunning);
                    break;
                case MicrophoneTestCaptureKind.SeparateSharedCapture:
                    _microphoneMonitor.Start(plan.EndpointId, "Microphone");
                    break;
                default:
                    // When neither capture is possible, the plan's message is shown instead of
                    // starting a test.
                    _microphoneMonitor.ShowUnavailable(plan.Message);
                    break;
            }
        }
        // The label, status and level are raised after either branch, so the UI reflects both
        // starting and stopping.
        OnChanged(nameof(MicrophoneTestLabel));
        OnChanged(nameof(MicrophoneTestStatus));
        OnChanged(nameof(MicrophoneTestLevel));
    }

    /// <summary>
    /// Starts or stops the level test of the selected radio RX capture device. While the listening
    /// stream is running, no test is started and only the status is refreshed.
    /// </summary>
    private void ToggleRadioRxTest()
    {
        // While listening is running, the RX device is in use by it. Only the status and level are
        // refreshed, and no test starts or stops.
        if (_audioRunning)
        {
            OnChanged(nameof(RadioRxTestStatus));
            OnChanged(nameof(RadioRxTestLevel));
            return;
        }
        if (_radioRxMonitor.IsRunning)
        {
            _radioRxMonitor.Stop();
        }
        else
        {
            // Starts with the selected input's id, which is null when no radio input is selected.
            _radioRxMonitor.Start(SelectedRadioInput?.Id, "Radio");
        }
        OnChanged(nameof(RadioRxTestLabel));
        OnChanged(nameof(RadioRxTestStatus));
        OnChanged(nameof(RadioRxTestLevel));
    }
}
