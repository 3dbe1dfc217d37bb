/*
 * Sets up the FT-710's audio endpoints, opens and closes the local radio link, and runs remote
 * access both as a hosting station (internet share code, or a Direct Remote listener with pairing
 * and a firewall check) and as a client over Direct WebSocket or the relay. Connection work is
 * guarded by the _connectionBusy, _remoteBusy and _shutdown flags, and results produced off the UI
 * thread are marshalled back through the application dispatcher. A client connect builds a control
 * client, session and media session, wires the keyers and audio to them, and only then switches
 * _svc to the remote session; DisconnectRemoteCoreAsync undoes this and switches _svc back to
 * _localSvc. A Direct client session that drops is retried with a growing delay unless the
 * operator disconnected. Many setters persist their value, then re-raise the computed properties
 * that depend on it and requery commands.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Windows.Interop;

using FT710Remote.Audio;
using System.Text.Json;
using System.Text.Json.Nodes;
using FT710Remote.Cat;
using FT710Remote.Infrastructure;
using FT710Remote.Protocol;
using FT710Remote.Remote;

namespace FT710Remote.ViewModels;

/// <summary>
/// The main window's view model.
/// </summary>
public sealed partial class MainViewModel : INotifyPropertyChanged
{
    // ------------------------------------------------------------------
    // Radio audio setup
    // ------------------------------------------------------------------

    private void AutoSetupAudio()
    {
        // Detection reads the RadioAudioInputs and RadioAudioOutputs lists, so they are refreshed
        // first; otherwise a device plugged in since the last refresh would not be found.
        RefreshAudioDevices();

        Ft710AudioDetection detection = AudioDeviceCatalog.DetectFt710(
            RadioAudioInputs,
            RadioAudioOutputs);

        // Any result other than Ready ends here with the detector's own message as the status, and
        // no device assignment changes.
        if (detection.Kind != Ft710AudioDetectionKind.Ready)
        {
            AutoSetupStatus = detection.Message;
            return;
        }

        // Both endpoints are test-opened before either is assigned, so a failing output also
        // leaves the input assignment untouched; the null-forgiving Input and Output rely on a
        // Ready detection carrying both devices.
        string? inputError = AudioEndpointValidator.ValidateCapture(
            detection.Input!.Id);

        if (inputError != null)
        {
            AutoSetupStatus =
                "FT-710 detected, but RX audio input could not be opened: " +
                inputError;

            return;
        }

        string? outputError = AudioEndpointValidator.ValidateRender(
            detection.Output!.Id);

        if (outputError != null)
        {
            AutoSetupStatus =
                "FT-710 detected, but TX audio output could not be opened: " +
                outputError;

            return;
        }

        AssignRadioInputAuto(detection.Input!);
        AssignRadioOutputAuto(detection.Output!);

        AutoSetupStatus =
            "FT-710 audio configured successfully ✓";

        // The headline, status lines and readiness flags are computed properties, so they are
        // re-raised once here after both assignments.
        AudioSetupChanged();
    }

    private void AudioSetupChanged()
    {
        // Re-raises every computed audio-setup and connection-status property in one pass; call it
        // after anything those properties read may have changed. NotifyRemoteProperties also calls
        // it.
        foreach (string name in new[]
        {
            nameof(Ft710AudioReady),
            nameof(RadioRxSetupStatus),
            nameof(RadioTxSetupStatus),
            nameof(MicrophoneSetupStatus),
            nameof(ListeningSetupStatus),
            nameof(RadioAudioDetectionStatus),

            nameof(ConnectedOk),
            nameof(RadioRxOk),
            nameof(RadioTxOk),

            nameof(RadioRxIdentityVerified),
            nameof(RadioTxIdentityVerified),

            nameof(MicrophoneOk),
            nameof(ListeningOk),
            nameof(AllAudioReady),

            nameof(ConnectedStatusLine),
            nameof(RadioRxLine),
            nameof(RadioTxLine),
            nameof(MicLine),
            nameof(ListeningLine),

            nameof(RadioAudioHeadline),
            nameof(CanFixRadioAudio),

            nameof(CommunicationsDuckingWarning),
            nameof(HasCommunicationsDuckingWarning)
        })
        {
            OnChanged(name);
        }
    }

    public void CompleteFirstRunSetup()
    {
        _audioPreferences.SetupComplete = true;
        // Saving the preferences keeps the completed first-run state across restarts before
        // SetupComplete is re-raised.
        SaveAudioPreferences();
        OnChanged(nameof(SetupComplete));
    }

    // ------------------------------------------------------------------
    // Connect / Disconnect
    // ------------------------------------------------------------------

    private async void ToggleConnect()
    {
        // Ignored while a local connect or disconnect is in flight or the app is shutting down.
        // Keyboard CW, the voice keyer and CW memory playback are stopped first so nothing keeps
        // keying across the connection change.
        if (_connectionBusy || _shutdown) return;

        KeyboardCw.Stop("STOPPED");
        VoiceKeyer.Stop();
        StopCwMemory();

        // In remote mode the button toggles the remote client session instead of the serial port;
        // the local path passes the current IsConnected as the disconnect flag, so a connected
        // radio is disconnected and a disconnected one is connected.
        if (IsRemoteMode)
        {
            if (RemoteConnected) await DisconnectRemoteAsync();
            else await ConnectRemoteAsync();
            return;
        }

        await ChangeConnection(disconnect: IsConnected, mock: UseMock);
    }

    private async Task ChangeConnection(bool disconnect, bool mock)
    {
        // A second call while one is running returns at once. The port name is read here, on the
        // calling thread, so the background work and the error message both use the port as it was
        // when the operation began.
        if (_connectionBusy || _shutdown) return;
        _connectionBusy = true;
        string? port = SelectedPort?.Device;
        // ConnectLabel and StatusText are re-raised and commands requeried so the UI shows the
        // busy state before the blocking work starts.
        OnChanged(nameof(ConnectLabel));
        OnChanged(nameof(StatusText));
        CommandManager.InvalidateRequerySuggested();

        try
        {
            // Opening or closing the serial link blocks, so it runs on a thread-pool thread to
            // keep the window responsive. The mic source, FM mic profile and ESSB profile are
            // restored before _localSvc.Disconnect is called.
            await Task.Run(() =>
            {
                if (disconnect)
                {
                    RestoreMicSource("disconnect");
                    RestoreFmMicProfile("disconnect");
                    RestoreEssbProfile("disconnect");
                    _localSvc.Disconnect();
                }
                else if (!_shutdown)
                {
                    // Only connect if we haven't begun shutting down the app.
                    _localSvc.Connect(port, mock, SelectedBaud, SelectedCwKeyingPort?.Device);
                }

                // If shutdown started meanwhile, tear down straight away
                // instead of leaving the port held.
                if (_shutdown)
                {
                    RestoreMicSource("application exit");
                    RestoreFmMicProfile("application exit");
                    RestoreEssbProfile("application exit");
                    _localSvc.Disconnect();
                }
            });
        }
        catch (Exception ex)
        {
            // Any exception from connect or disconnect lands here; the full exception text goes to
            // the probe log while the dialog shows only ex.Message.
            CatConnectionProbe.Log("Change radio connection failed: " + ex);
            // Drop any half-open port state, surface the failure. A visible
            // error rather than a silent bounce back to "disconnected" — the
            // operator picked this port, so they need to know it didn't work.
            try
            {
                _localSvc.Disconnect();
            }
            catch
            {
                // The connection may already be closed; nothing more to do.
            }

            if (!_shutdown)
            {
                // No dialog appears during shutdown. With port "COM5" the text reads "Could not
                // open the radio connection on COM5." followed by the exception message; with no
                // port selected the " on ..." part is left out.
                System.Windows.MessageBox.Show(
                    "Could not open the radio connection" +
                        (port != null && port.Length > 0 ? " on " + port : "") + ".\n\n" +
                        ex.Message +
                        "\n\nThe radio is now disconnected — check the COM port and try again.",
                    "710 Console",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }
        finally
        {
            // Runs on every outcome, so the busy flag cannot stay set and lock the connect button.
            _connectionBusy = false;
            OnChanged(nameof(ConnectLabel));
            OnChanged(nameof(StatusText));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Sets UseMock, then connects the local service directly at 38400 baud with no port and no CW
    /// keying port, without the busy flag or the thread-pool hop used by ChangeConnection.
    /// </summary>
    public void ConnectMock() { UseMock = true; _localSvc.Connect(null, mock: true, 38400, null); }

    /// <summary>Starts the local service in scope-only mode.</summary>
    public void StartScopeOnly() => _localSvc.StartScopeOnly();

    /// <summary>Startup entry point: keep the window responsive while the
    /// serial probe runs, and surface a failure instead of leaving it silent.</summary>
    public async void AutoConnect() => await ChangeConnection(disconnect: false, mock: false);

    // ------------------------------------------------------------------
    // Direct and Internet remote
    // ------------------------------------------------------------------

    public bool RemoteHostingEnabled
    {
        get => _remoteHostingEnabled;
        set
        {
            if (_remoteHostingEnabled == value) return;
            _remoteHostingEnabled = value;
            OnChanged(nameof(RemoteHostingEnabled));
            // Turning hosting off starts _stationRemote.DisableAsync and returns without waiting
            // for it; turning it on only records the flag, and a share code comes later from
            // GenerateRemoteCodeAsync.
            if (!value) _stationRemote.DisableAsync();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool DirectHostingEnabled
    {
        get => _directHostingEnabled;
        set
        {
            if (_directHostingEnabled == value) return;
            // The choice is saved to the direct settings before ApplyDirectHostingAsync starts or
            // stops the host in the background; if the start fails, ApplyDirectHostingAsync sets
            // the field back to false.
            _directHostingEnabled = value;
            _directSettings.Enabled = value;
            _directSettings.Save();
            OnChanged(nameof(DirectHostingEnabled));
            _ = ApplyDirectHostingAsync();
        }
    }

    public bool UseDirectRemote
    {
        get => _useDirectRemote;
        set
        {
            if (_useDirectRemote == value) return;
            _useDirectRemote = value;
            OnChanged(nameof(UseDirectRemote));
            OnChanged(nameof(RemoteClientStatus));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public string DirectHost
    {
        // A stored loopback host shows as an empty box, so with that value ConnectRemoteAsync asks
        // for a hostname. The setter trims and saves on every assignment, with no equality check.
        get { return _directSettings.Host == "127.0.0.1" ? "" : _directSettings.Host; }
        set
        {
            _directSettings.Host = value.Trim();
            _directSettings.Save();
            OnChanged(nameof(DirectHost));
        }
    }

    public int DirectPort
    {
        get => _directSettings.Port;
        set
        {
            // Values outside 1024 to 65535 are dropped without a message: setting 80 keeps the
            // previous port and raises no change, and the same happens when a discovered host or
            // saved station supplies such a port.
            if (value is < 1024 or > 65535) return;
            _directSettings.Port = value;
            _directSettings.Save();
            OnChanged(nameof(DirectPort));
        }
    }

    public string DirectPairingCodeInput
    {
        get => _directPairingCodeInput;
        set
        {
            // Trimmed so stray spaces around a pasted code are removed; ConnectionInputReady then
            // needs exactly six digits in it.
            _directPairingCodeInput = value.Trim();
            OnChanged(nameof(DirectPairingCodeInput));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public string DirectPairingCode => _directHost.PairingCode;

    public string DirectPairingStatus
    {
        get
        {
            // Empty while the host is not listening. A missing or already passed expiry asks for a
            // new code; otherwise the expiry is shown as a short local time.
            if (!_directHost.IsListening) return "";
            if (_directHost.PairingCodeExpiresAt is not { } expires || expires <= DateTimeOffset.UtcNow)
                return "Generate a code to pair a new computer";
            return $"Expires {expires.LocalDateTime:t}";
        }
    }

    public string DirectStationStatus
    {
        get
        {
            if (!_directHost.IsListening) return "Stopped";
            // The host can listen without LAN discovery; the status then names the discovery port
            // that could not be bound.
            if (!_directHost.DiscoveryActive) return $"Listening on {_directHost.Endpoint} (LAN discovery unavailable: UDP {47101} is in use)";
            return $"Listening on {_directHost.Endpoint}";
        }
    }

    public bool HasDiscoveredDirectHosts => DiscoveredDirectHosts.Count > 0;

    public DirectRemoteDiscoveredHost? SelectedDiscoveredDirectHost
    {
        get => _selectedDiscoveredDirectHost;
        set
        {
            // Choosing a discovered host first clears the saved-station selection: a null saved
            // station makes ConnectRemoteAsync pair with a code instead of reusing stored
            // credentials. Clearing this selection to null only records it and leaves host and
            // port as they are.
            if (ReferenceEquals(_selectedDiscoveredDirectHost, value)) return;
            _selectedDiscoveredDirectHost = value;
            OnChanged(nameof(SelectedDiscoveredDirectHost));
            if (value is null) return;
            SelectedDirectStation = null;
            DirectHost = value.Host;
            DirectPort = value.Port;
        }
    }

    public string DirectScanStatus
    {
        get => _directScanStatus;
        private set
        {
            if (_directScanStatus == value) return;
            _directScanStatus = value;
            OnChanged(nameof(DirectScanStatus));
        }
    }

    private async Task ScanDirectHostsAsync()
    {
        // Only one scan runs at a time; the requery lets the scan command reflect the busy flag.
        if (_directScanBusy) return;
        _directScanBusy = true;
        CommandManager.InvalidateRequerySuggested();
        DirectScanStatus = "Searching this network...";
        try
        {
            var found = await DirectRemoteDiscovery.ScanAsync();
            // This machine's own LAN addresses plus loopback are excluded only while it is hosting
            // itself; hosts reporting this station's StationId are always dropped.
            var own = _directHost.IsListening
                ? new HashSet<string>(DirectRemoteDiscovery.LanAddresses().Select(a => a.ToString()).Append("127.0.0.1"))
                : new HashSet<string>();
            var hosts = found.Where(h =>
                h.StationId != _directSettings.StationId &&
                !own.Contains(h.Host)).ToList();
            // The await may resume off the UI thread, so the list update goes through the
            // dispatcher when needed; it runs inline when already on the UI thread or when no
            // application dispatcher exists.
            Dispatcher? dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
                dispatcher.Invoke(() => UpdateDiscoveredDirectHosts(hosts, found.Count));
            else
                UpdateDiscoveredDirectHosts(hosts, found.Count);
        }
        catch (Exception ex) when (ex is SocketException or InvalidOperationException)
        {
            // Only socket and invalid-operation failures become a status message; any other
            // exception leaves the method after the finally block has cleared the busy flag.
            DirectScanStatus = $"The network scan could not run: {ex.Message}";
        }
        finally
        {
            _directScanBusy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    // The scan's own filter has already left this station out; the list, selection and status
    // text are shown as DiscoveryResults shows them.
    private void UpdateDiscoveredDirectHosts(List<DirectRemoteDiscoveredHost> hosts, int answered)
        => new DiscoveryResults { owner = this, found = hosts }.Show();

    /// <summary>
    /// These firewall properties fall back to empty text and false until a first evaluation result
    /// has been applied.
    /// </summary>
    public string FirewallStatusText => _firewallStatus?.Message ?? "";
    public bool FirewallNeedsAttention => _firewallStatus?.NeedsAttention ?? false;
    public bool FirewallCanRepair => _firewallStatus?.CanRepair ?? false;
    public string FirewallActionMessage
    {
        get => _firewallActionMessage;
        private set
        {
            if (_firewallActionMessage == value) return;
            _firewallActionMessage = value;
            OnChanged(nameof(FirewallActionMessage));
        }
    }

    private void RefreshFirewallStatus()
    {
        // Process path, port and build flag are read on the calling thread before the evaluation
        // moves to the thread pool; a faulted or cancelled evaluation is dropped, so the previous
        // status stays on screen.
        string program = Environment.ProcessPath ?? "";
        int port = DirectPort;
        bool dev = IsDevBuild;
        Task.Run(() => FirewallSetup.EvaluateF1Access(program, port, dev))
            .ContinueWith(task =>
            {
                if (task.IsCompletedSuccessfully) ApplyFirewallStatus(task.Result);
            }, TaskScheduler.Default);
    }

    // FirewallCheck takes the result to the UI thread and applies it.
    private void ApplyFirewallStatus(FirewallStatus status)
        => new FirewallCheck { owner = this }.OnChecked(Task.FromResult(status));

    private async Task ConfigureFirewallAsync()
    {
        // Guarded against re-entry like the scan. The elevated configuration waits for Windows'
        // permission prompt; exceptions are not caught here, but the finally block still clears
        // the busy flag and re-evaluates the firewall, so the status reflects the real rules.
        if (_firewallBusy) return;
        _firewallBusy = true;
        CommandManager.InvalidateRequerySuggested();
        FirewallActionMessage = "Waiting for Windows to ask for permission...";
        try
        {
            var result = await FirewallSetup.ConfigureElevatedAsync(DirectPort);
            FirewallActionMessage = result.Message;
        }
        finally
        {
            _firewallBusy = false;
            CommandManager.InvalidateRequerySuggested();
            RefreshFirewallStatus();
        }
    }

    public DirectSavedStation? SelectedDirectStation
    {
        get => _selectedDirectStation;
        set
        {
            // No equality check: reselecting the same station copies its host and port back again,
            // replacing anything typed since. A null selection keeps host and port.
            _selectedDirectStation = value;
            OnChanged(nameof(SelectedDirectStation));
            if (value is not null)
            {
                DirectHost = value.Host;
                DirectPort = value.Port;
            }
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsRemoteMode
    {
        get => _remoteMode;
        set
        {
            // The mode cannot change while a remote operation is busy, and remote mode cannot be
            // entered while the local radio is connected. Leaving remote mode with a session
            // present starts a disconnect without awaiting it.
            if (_remoteMode == value || _remoteBusy || (value && _localSvc.State.Connected)) return;
            _remoteMode = value;
            OnChanged(nameof(IsRemoteMode));
            OnChanged(nameof(RemoteModeLabel));
            OnChanged(nameof(RemoteRadioHeadline));
            OnChanged(nameof(CanSwitchRadioPower));
            OnChanged(nameof(RadioPowerLabel));
            OnChanged(nameof(CanPtt));
            OnChanged(nameof(CwMemoryPlaybackSupported));
            OnChanged(nameof(CwMemoryPlaybackEditable));
            if (!value && _remoteSession is not null) _ = DisconnectRemoteAsync();
            CommandManager.InvalidateRequerySuggested();
        }
    }
    public string RemoteModeLabel => IsRemoteMode ? "REMOTE" : "LOCAL";

    public string RemoteCodeInput
    {
        get => _remoteCodeInput;
        set { _remoteCodeInput = value; OnChanged(nameof(RemoteCodeInput)); CommandManager.InvalidateRequerySuggested(); }
    }
    public string RemoteShareCode => _stationRemote.ShareCode;
    public string StationRemoteStatus
    {
        get
        {
            var transmit = _stationRemote.RemoteTxAudioStatus;
            return transmit is { Length: > 0 }
                ? $"{_stationRemote.Status}   ·   {transmit}"
                : _stationRemote.Status;
        }
    }
    public string RemoteClientStatus => _remoteClientStatus;
    public bool RemoteConnected => IsRemoteMode && _remoteSession?.State.Connected == true;
    public bool RemoteBusy => _remoteBusy;

    /// <summary>
    /// Decides whether the connect input is complete. Direct needs a saved station or exactly six
    /// digits anywhere in the code: "123 456" passes, "12345" and "1234567" do not. Relay needs at
    /// least nine characters after trimming.
    /// </summary>
    internal static bool ConnectionInputReady(
        bool direct,
        bool hasSavedStation,
        string directCode,
        string relayCode) => direct
            ? hasSavedStation || directCode.Count(char.IsDigit) == 6
            : relayCode.Trim().Length >= 9;

    private async Task StartRememberedHostingAsync()
    {
        // If a remembered hosting setting cannot produce a share code, hosting is switched off,
        // which also starts DisableAsync, instead of showing an error.
        try { await _stationRemote.GenerateCodeAsync(); }
        catch { RemoteHostingEnabled = false; }
        NotifyRemoteProperties();
    }

    private async Task GenerateRemoteCodeAsync()
    {
        // Runs only when hosting is enabled and no other remote operation holds _remoteBusy;
        // failures are shown in a dialog and the busy flag is always cleared.
        if (_remoteBusy || !_remoteHostingEnabled) return;
        _remoteBusy = true; NotifyRemoteProperties();
        try { await _stationRemote.GenerateCodeAsync(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "FT710Remote", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { _remoteBusy = false; NotifyRemoteProperties(); }
    }

    private async Task ConnectRemoteAsync()
    {
        // Refused while busy, outside remote mode, or while the local radio is connected. Clearing
        // _manualRemoteDisconnect re-arms automatic reconnection, and any previous session is torn
        // down first so only one control client exists.
        if (_remoteBusy || !IsRemoteMode || _localSvc.State.Connected) return;
        _manualRemoteDisconnect = false;
        _remoteBusy = true;
        _remoteClientStatus = "Connecting to station";
        NotifyRemoteProperties();
        try
        {
            await DisconnectRemoteCoreAsync();
            RemoteConnectionOptions? options = null;
            string? sessionToken;
            string peerName;
            if (UseDirectRemote)
            {
                if (string.IsNullOrWhiteSpace(DirectHost))
                    throw new InvalidOperationException("Enter the station hostname or IP address.");
                var saved = SelectedDirectStation;
                // An unsaved station is contacted with no pin and any certificate accepted,
                // letting the handshake record the key it sees; a saved station must present its
                // stored public key pin.
                options = saved is null
                    ? new RemoteConnectionOptions(
                        new Uri($"wss://{DirectHost}:{DirectPort}"),
                        null,
                        allowAnyCertificate: true,
                        allowPublicKeyLearn: true)
                    : new RemoteConnectionOptions(
                        new Uri($"wss://{DirectHost}:{DirectPort}"),
                        saved.PublicKeyPin,
                        allowAnyCertificate: false,
                        allowPublicKeyLearn: true);
                var control = new RelayControlClient(options);
                var session = new RemoteRadioSession(control);
                // Control client and session are stored before authentication so that, if pairing
                // or sign-in throws, the catch block's DisconnectRemoteCoreAsync disposes them.
                _remoteControl = control;
                _remoteSession = session;
                DirectSessionResponse authentication;
                if (saved is null)
                {
                    authentication = await control.PairDirectAsync(DirectPairingCodeInput, CancellationToken.None);
                    // Pairing is accepted only with a client id, a persistent credential and an
                    // observed public key pin, because all three are stored and used by later
                    // connections that skip the code.
                    if (string.IsNullOrWhiteSpace(authentication.ClientId) ||
                        string.IsNullOrWhiteSpace(authentication.PersistentCredential) ||
                        string.IsNullOrWhiteSpace(options.ObservedPublicKeyPin))
                        throw new InvalidDataException("The station returned an incomplete pairing response.");
                    // The saved station takes the name the station reported, or "Home FT-710" when
                    // that is empty; the credential is kept only in protected form.
                    saved = new DirectSavedStation
                    {
                        Name = authentication.StationName.Length > 0 ? authentication.StationName : "Home FT-710",
                        Host = DirectHost,
                        Port = DirectPort,
                        StationId = authentication.StationId,
                        PublicKeyPin = options.ObservedPublicKeyPin,
                        ClientId = authentication.ClientId,
                        ProtectedCredential = DirectSavedStationStore.ProtectCredential(authentication.PersistentCredential),
                        PairedAt = DateTimeOffset.UtcNow,
                        LastConnectedAt = DateTimeOffset.UtcNow
                    };
                    _directStationStore.Stations.Add(saved);
                    _directStationStore.Save();
                    SavedDirectStations.Add(saved);
                    // Selecting the new station makes the next connect take the saved-station
                    // path; the spent pairing code is cleared.
                    SelectedDirectStation = saved;
                    DirectPairingCodeInput = "";
                }
                else
                {
                    // An empty result means the stored credential could not be unprotected, so the
                    // operator is told to forget and re-pair the station.
                    string credential = DirectSavedStationStore.UnprotectCredential(saved.ProtectedCredential);
                    if (credential.Length == 0)
                        throw new InvalidOperationException("The saved Direct Remote credential cannot be opened. Forget this station and pair it again.");
                    authentication = await control.AuthenticateDirectAsync(saved.ClientId, credential, CancellationToken.None);
                    saved.LastConnectedAt = DateTimeOffset.UtcNow;
                    _directStationStore.Save();
                }
                sessionToken = authentication.SessionToken;
                peerName = authentication.StationName;
                // Transport loss is watched only on the Direct path and only after authentication
                // succeeded; OnDirectTransportDisconnected drives the retries.
                control.Disconnected += OnDirectTransportDisconnected;
            }
            else
            {
                // The relay client is built with no connection options, and a PairingGranted
                // message during the session is saved as an internet station.
                var control = new RelayControlClient(null);
                var session = new RemoteRadioSession(control);
                _remoteControl = control;
                _remoteSession = session;
                session.PairingGranted += SaveInternetStation;
                // With a remembered station the code is never asked: the
                // saved identity and rejoin secret redeem the station's live
                // access code from the relay.
                DirectSavedStation? saved = _rejoinStation;
                if (saved is not null)
                {
                    string secret = DirectSavedStationStore.UnprotectCredential(saved.ProtectedCredential);
                    if (secret.Length == 0)
                        throw new InvalidOperationException(
                            "The saved station's details cannot be opened. Forget this station and connect with a new share code.");
                    var rejoined = await control.RejoinAsync(saved.StationId, saved.ClientId, secret, CancellationToken.None);
                    saved.LastConnectedAt = DateTimeOffset.UtcNow;
                    _directStationStore.Save();
                    sessionToken = rejoined.SessionToken;
                    peerName = rejoined.PeerName;
                }
                else
                {
                    // Without a remembered station, the typed share code is trimmed and redeemed
                    // with the relay for a session token.
                    var redeemed = await control.RedeemAsync(RemoteCodeInput.Trim(), CancellationToken.None);
                    sessionToken = redeemed.SessionToken;
                    peerName = redeemed.PeerName;
                }
            }
            // Both paths meet here with a session token; options is null on the relay path.
            // Captured remote audio also feeds the RX recorder and the CW contribution handlers.
            var media = new RemoteMediaSession(_remoteSession, options, null);
            media.MicrophoneDeviceId = SelectedMicrophone?.Id;
            media.SpeakerDeviceId = SelectedSpeaker?.Id;
            await media.ConnectAsync(sessionToken, CancellationToken.None);
            _remoteMedia = media;
            media.AudioCaptured += RxRecorder.AcceptAudio;
            media.AudioCaptured += CwContribution.AcceptAudio;
            media.TransmitQuality = RemoteQuality;
            _remoteSession.RequestReceiveQuality(RemoteQuality);
            UpdateMicSliderRole();
            ApplyMicDrive();
            // The station's AFGAIN command must not become the client's
            // speaker volume (or a dead slider). AF here always means the
            // local playback mix, exactly as in wired use.
            AfGain.SoftwareOnly = true;
            // A level under 5 is raised to 50 before the volume is applied: 3 becomes 50, while 5
            // or more is kept.
            if (AfGain.Value < 5) AfGain.Value = 50;
            ApplyAudioVolume();
            // Keyers, paddle and the transmit hooks point at the remote session and media before
            // _svc switches, so remote commands already have their transmit path in place.
            VoiceKeyer.RemoteSender = media;
            KeyboardCw.Remote = _remoteSession;
            Paddle.Remote = _remoteSession;
            _remoteSession.PrepareTransmitAsync = media.PrimeTransmitAsync;
            _remoteSession.EndTransmit = media.StopTransmit;
            // Report the media session's microphone state.
            _remoteSession.MicrophoneStatus = () => media.MicrophoneStatus;
            // From here every _svc call goes to the remote session until DisconnectRemoteCoreAsync
            // switches back to _localSvc.
            _svc.SwitchTo(_remoteSession);
            _remoteClientStatus = $"Connected to {peerName}";
        }
        catch (Exception ex)
        {
            // Any failure, including the explicit checks above, becomes the client status line,
            // and whatever was built is torn down.
            _remoteClientStatus = ex.Message;
            await DisconnectRemoteCoreAsync();
        }
        finally { _remoteBusy = false; NotifyRemoteProperties(); }
    }

    private async Task ApplyDirectHostingAsync()
    {
        try
        {
            // Turning hosting off disposes the station service and stops the listener; this branch
            // raises DirectRemoteChanged itself before returning.
            if (!_directHostingEnabled)
            {
                if (_directStationRemote is not null) { await _directStationRemote.DisposeAsync(); _directStationRemote = null; }
                await _directHost.StopAsync();
                DirectRemoteChanged();
                return;
            }
            // Direct hosting serves the local radio, so it refuses to start without a connected
            // FT-710; the catch below shows the message and switches hosting back off.
            if (!_localSvc.State.Connected) throw new InvalidOperationException("Connect the FT-710 before enabling Direct Remote.");
            // An existing station service is unhooked and disposed before a new one is built, so
            // only one service stays subscribed to Changed.
            if (_directStationRemote is not null)
            {
                _directStationRemote.Changed -= DirectRemoteChanged;
                await _directStationRemote.DisposeAsync();
                _directStationRemote = null;
            }
            // Starting the host yields the connection options the new StationRemoteService uses; a
            // fresh pairing code is generated once the service is running.
            RemoteConnectionOptions options = await _directHost.StartAsync(DirectPort);
            _directStationRemote = new StationRemoteService(_localSvc, _audio, options);
            _directStationRemote.Changed += DirectRemoteChanged;
            await _directStationRemote.StartDirectAsync(_directSettings.StationId, _directSettings.StationName);
            _directHost.GeneratePairingCode();
            RefreshDirectClients();
        }
        catch (Exception ex)
        {
            // Everything started is torn down and the field is cleared directly; the
            // DirectRemoteChanged call after the catch then re-raises DirectHostingEnabled so the
            // checkbox shows off.
            _directHostingEnabled = false;
            if (_directStationRemote is not null) { await _directStationRemote.DisposeAsync(); _directStationRemote = null; }
            await _directHost.StopAsync();
            MessageBox.Show(ex.Message, "710 Console Direct Remote", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        DirectRemoteChanged();
    }

    private void DirectRemoteChanged()
    {
        // Refreshes the paired-client list and the hosting texts; the firewall check re-runs only
        // while the setup step is "hostDirect".
        void Notify()
        {
            RefreshDirectClients();
            OnChanged(nameof(DirectHostingEnabled));
            OnChanged(nameof(DirectPairingCode));
            OnChanged(nameof(DirectPairingStatus));
            OnChanged(nameof(DirectStationStatus));
            if (RemoteSetupStep == "hostDirect")
                RefreshFirewallStatus();
        }
        // Change events can arrive on other threads; they are queued to the UI thread with
        // BeginInvoke, which returns without waiting.
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess()) dispatcher.BeginInvoke(Notify);
        else Notify();
    }

    private void RefreshDirectClients()
    {
        // The list is rebuilt from scratch on each call, sorted by device name.
        DirectPairedClients.Clear();
        foreach (var client in _directHost.PairedClients.OrderBy(c => c.DeviceName)) DirectPairedClients.Add(client);
    }

    private void SaveInternetStation(PairingGrantMessage grant)
    {
        // Grants can arrive off the UI thread, so the method re-enters itself on the dispatcher
        // and saves there.
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => SaveInternetStation(grant));
            return;
        }
        // A station saved before under the same id is replaced, in the store and in the list.
        new PairingGrantSave { owner = this, grant = grant }.Save();
    }

    private void ForgetDirectStation(DirectSavedStation? station)
    {
        // A null station is ignored. When the forgotten station was selected, the first remaining
        // station becomes selected, or none when the list is empty.
        if (station is null) return;
        _directStationStore.Stations.Remove(station);
        _directStationStore.Save();
        SavedDirectStations.Remove(station);
        if (ReferenceEquals(SelectedDirectStation, station)) SelectedDirectStation = SavedDirectStations.FirstOrDefault();
    }

    private async Task DisconnectRemoteAsync()
    {
        if (_remoteBusy) return;
        // The manual flag is set and any reconnect loop cancelled before teardown, so the
        // Disconnected event raised while closing does not start a new reconnect.
        _manualRemoteDisconnect = true;
        _directReconnect?.Cancel();
        _remoteBusy = true; NotifyRemoteProperties();
        try
        {
            await DisconnectRemoteCoreAsync();
            _remoteClientStatus = "Disconnected";
        }
        finally { _remoteBusy = false; NotifyRemoteProperties(); }
    }

    private void OnDirectTransportDisconnected(string reason)
    {
        // Automatic reconnection applies only to Direct sessions in remote mode that the operator
        // did not close, and never during shutdown. While a loop is still running, only the status
        // is updated.
        if (_manualRemoteDisconnect || !UseDirectRemote || !IsRemoteMode || _shutdown) return;
        _remoteClientStatus = $"Connection lost · reconnecting ({reason})";
        NotifyRemoteProperties();
        if (_directReconnectTask is { IsCompleted: false }) return;
        _directReconnect?.Cancel();
        _directReconnect?.Dispose();
        // The previous token source is cancelled and disposed before a fresh one starts the new
        // loop.
        _directReconnect = new CancellationTokenSource();
        _directReconnectTask = ReconnectDirectAsync(_directReconnect.Token);
    }

    private async Task ReconnectDirectAsync(CancellationToken token)
    {
        // Each failed attempt doubles the wait, capped at 15 seconds: 1, 2, 4, 8, 15, 15 seconds.
        // The loop ends on cancellation, manual disconnect, leaving remote mode, or a successful
        // connect.
        var delaySeconds = 1;
        while (!token.IsCancellationRequested && !_manualRemoteDisconnect && IsRemoteMode)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(delaySeconds), token); }
            catch (OperationCanceledException) { break; }
            // ConnectRemoteAsync returns at once if another remote operation is busy; that counts
            // as a failed attempt and the loop waits again.
            await ConnectRemoteAsync();
            if (RemoteConnected)
            {
                _remoteClientStatus = "Direct connection restored";
                NotifyRemoteProperties();
                return;
            }
            delaySeconds = Math.Min(delaySeconds * 2, 15);
            // Replaces the error status set by the failed ConnectRemoteAsync.
            _remoteClientStatus = $"Reconnecting in {delaySeconds}s";
            NotifyRemoteProperties();
        }
    }

    private async Task DisconnectRemoteCoreAsync()
    {
        // Keyers and paddle detach first so nothing sends to a closing session; PTT is released
        // before the session is disposed, media handlers are removed and RX mute cleared before
        // media disposal, and the control client goes last. With nothing connected each
        // null-checked step is skipped.
        VoiceKeyer.RemoteSender = null;
        KeyboardCw.Remote = null;
        Paddle.Remote = null;
        _remoteSession?.SetPtt(false);
        _remoteSession?.Dispose(); _remoteSession = null;
        if (_remoteMedia is not null)
        {
            _remoteMedia.RxMuted = false;
            _remoteMedia.AudioCaptured -= RxRecorder.AcceptAudio;
            _remoteMedia.AudioCaptured -= CwContribution.AcceptAudio;
            await _remoteMedia.DisposeAsync();
        }
        _remoteMedia = null;
        // AF is no longer limited to the local playback mix.
        AfGain.SoftwareOnly = false;
        UpdateMicSliderRole();
        if (_remoteControl is not null) await _remoteControl.DisposeAsync();
        _remoteControl = null;
        // Local service becomes the command target again, as at startup.
        _svc.SwitchTo(_localSvc);
    }

    /// <summary>
    /// True when the internet or the direct station service holds a paired
    /// operator.
    /// </summary>
    private bool RemoteOperatorPaired =>
        _stationRemote.IsPaired || (_directStationRemote?.IsPaired ?? false);

    /// <summary>
    /// Runs when remote access changes: while a pairing is active the
    /// TX-audio checkbox is forced off, and the remembered-computers list
    /// refreshes.
    /// </summary>
    private void RemoteAccessChanged()
    {
        void Apply()
        {
            // Paired operator audio never opens the radio's microphone.
            // Arming a new pairing coerces the checkbox off; forgetting it
            // leaves the setting as the operator left it.
            if (_stationRemote.IsPaired && _txAudioEnabled) TxAudioEnabled = false;
            RefreshRememberedComputers();
            NotifyRemoteProperties();
        }
        // Applied inline on the UI thread, otherwise queued there without waiting.
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess()) dispatcher.BeginInvoke(Apply);
        else Apply();
    }

    private void NotifyRemoteProperties()
    {
        // Call after any change to _remoteBusy, _remoteClientStatus, the session or a station
        // service; it also re-raises the audio-setup set and requeries commands.
        OnChanged(nameof(RemoteHostingEnabled)); OnChanged(nameof(RemoteShareCode)); OnChanged(nameof(StationRemoteStatus));
        OnChanged(nameof(RemoteClientStatus)); OnChanged(nameof(RemoteConnected)); OnChanged(nameof(RemoteBusy));
        OnChanged(nameof(ConnectLabel)); OnChanged(nameof(StatusText)); OnChanged(nameof(ConnectionDetails));
        OnChanged(nameof(RemoteRadioHeadline)); OnChanged(nameof(EasyRemoteReady));
        OnChanged(nameof(CanSwitchRadioPower)); OnChanged(nameof(CwMemoryPlaybackSupported));
        OnChanged(nameof(CwMemoryPlaybackEditable)); OnChanged(nameof(CanPtt)); OnChanged(nameof(AutoSetupStatus));
        AudioSetupChanged();
        CommandManager.InvalidateRequerySuggested();
    }

    // ------------------------------------------------------------------
    // VFO and split
    // ------------------------------------------------------------------

    /// <summary>The active VFO.</summary>
    public char SelectedVfo
    {
        // Read straight from the radio state; the two flags below compare it with lowercase 'a'
        // and 'b'.
        get => _state.ActiveVfo;
    }

    /// <summary>VFO A is the active operator.</summary>
    public bool IsVfoAActive
    {
        get => _state.ActiveVfo == 'a';
    }

    /// <summary>VFO B is the active operator.</summary>
    public bool IsVfoBActive
    {
        get => _state.ActiveVfo == 'b';
    }

    /// <summary>
    /// Split operation; a change is sent to the radio while connected.
    /// </summary>
    public bool SplitOn
    {
        get => _state.Split;
        set
        {
            // Ignored while disconnected or when unchanged. The setter only sends the command; it
            // neither writes _state.Split nor raises a change, so the getter keeps showing
            // whatever _state.Split holds.
            if (!IsConnected || value == _state.Split) return;
            _svc.SetSplit(value);
        }
    }
}
