/*
 * Lists Windows Core Audio endpoints through NAudio, turns each one into an AudioEndpointInfo
 * snapshot, and decides which endpoints belong to the FT-710 radio and which are the user's own
 * microphones and speakers. An endpoint counts as the radio when the FT-710 hardware id appears in
 * its PnP identity or ancestry. A container id that matches one already validated is weaker,
 * secondary evidence. The listing helpers open a fresh enumerator and dispose every device they
 * read, so they return only snapshots. The selection helpers return a live MMDevice, which the
 * caller owns. The decision helpers work purely on snapshots and never touch hardware.
 */
using NAudio.CoreAudioApi;

namespace FT710Remote.Audio;

/// <summary>
/// Pure classification shared by device verification and its tests. Hardware
/// identity is authoritative: only a container id already validated from the
/// FT-710 may correlate the matching capture/render endpoints.
/// </summary>
public static class AudioDeviceCatalog
{
    /// <summary>
    /// Matched as a case-insensitive substring of any instance id by IsFt710Hardware. It is also
    /// passed as the extra hardware id when any PnP ancestor's hardware id contains it.
    /// </summary>
    internal const string Ft710UsbHardwareId = "VID_0D8C&PID_0013";
    /// <summary>
    /// Property-store key read by ReadContainer, whose value is normalised to a Guid string so that
    /// endpoints of the same physical device can be compared.
    /// </summary>
    static readonly PropertyKey ContainerIdKey = new(new Guid("8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c"), 2);
    /// <summary>
    /// Parent property read by InspectEndpoint, used only when the PnP tree resolution gives no
    /// parent id.
    /// </summary>
    static readonly PropertyKey ParentKey = new(new Guid("4340a6c5-93fa-4706-972c-7b648008a5a7"), 8);

    /// <summary>All active capture endpoints, mics-and-Line-In only, default first.</summary>
    public static IReadOnlyList<AudioEndpointInfo> Microphones() =>
        Enumerate(DataFlow.Capture, PcMicrophone.IsMicrophone, Role.Communications);

    /// <summary>All active render endpoints, default first.</summary>
    public static IReadOnlyList<AudioEndpointInfo> Speakers() =>
        Enumerate(DataFlow.Render, _ => true, Role.Multimedia, radioLast: true);

    /// <summary>Radio USB capture endpoints first.</summary>
    public static IReadOnlyList<AudioEndpointInfo> RadioInputs(string? validatedContainerId = null) =>
        RadioFirst(DataFlow.Capture, validatedContainerId);

    /// <summary>Radio USB render endpoints first.</summary>
    public static IReadOnlyList<AudioEndpointInfo> RadioOutputs(string? validatedContainerId = null) =>
        RadioFirst(DataFlow.Render, validatedContainerId);

    /// <summary>
    /// Pairs every available input with every available output. It keeps a pair only when at least
    /// one side is already FT-710 and both share an identity. The other side is promoted through
    /// Correlate. Example: one FT-710 capture endpoint plus one plain render endpoint under the
    /// same container gives one pair, so the result is Ready with the output marked
    /// CorrelatedContainer.
    /// </summary>
    public static Ft710AudioDetection DetectFt710(
        IReadOnlyList<AudioEndpointInfo> inputs,
        IReadOnlyList<AudioEndpointInfo> outputs)
    {
        var availableInputs = inputs.Where(device => !device.IsUnavailable).ToArray();
        var availableOutputs = outputs.Where(device => !device.IsUnavailable).ToArray();
        var pairs = availableInputs
            .SelectMany(_ => availableOutputs, (input, output) => (input, output))
            .Where(pair => IsPositivePair(pair.input, pair.output))
            .Select(pair => (Input: Correlate(pair.input, pair.output), Output: Correlate(pair.output, pair.input)))
            .ToArray();
        // When no pair shares an identity, exactly one positive input and exactly one positive
        // output are accepted together anyway. With two positive inputs the array stays empty and
        // the result is NotFound rather than Ambiguous.
        if (pairs.Length == 0)
        {
            var positiveInputs = availableInputs.Where(IsPositiveHardwareMatch).ToArray();
            var positiveOutputs = availableOutputs.Where(IsPositiveHardwareMatch).ToArray();
            if (positiveInputs.Length == 1 && positiveOutputs.Length == 1)
                pairs = [(positiveInputs[0], positiveOutputs[0])];
        }
        if (pairs.Length == 0)
            return new(Ft710AudioDetectionKind.NotFound, null, null,
                "FT-710 USB audio was not found. Check the USB cable and radio power.");
        // Several pairs mean the endpoints cannot be told apart. Example: one FT-710 input sharing
        // a container with two outputs yields two pairs.
        if (pairs.Length != 1)
            return new(Ft710AudioDetectionKind.Ambiguous, null, null,
                "More than one possible FT-710 USB audio device was found — choose one in Advanced Audio Devices.");
        return new(Ft710AudioDetectionKind.Ready, pairs[0].Input, pairs[0].Output, "FT-710 USB audio detected");
    }

    /// <summary>Human microphones: everything except the FT-710's own mic.</summary>
    public static IReadOnlyList<AudioEndpointInfo> UserMicrophones() =>
        Microphones().Where(d => !d.IsFt710).ToArray();

    /// <summary>Where the shack sound belongs: every listening device except the
    /// radio's USB playback back wire, and never the radio itself.</summary>
    public static IReadOnlyList<AudioEndpointInfo> ListeningDevices() =>
        Speakers().Where(d => !d.IsFt710 && !IsRadioUsb(d.Name)).ToArray();

    /// <summary>
    /// Order matters: callers pass default-first lists, so this prefers the first available
    /// non-radio mic. If every candidate is unavailable, it falls back to the first non-radio mic
    /// anyway.
    /// </summary>
    public static AudioEndpointInfo? DefaultUserMicrophone(IEnumerable<AudioEndpointInfo> mics) =>
        mics.FirstOrDefault(m => !m.IsFt710 && !m.IsUnavailable)
        ?? mics.FirstOrDefault(m => !m.IsFt710);

    /// <summary>
    /// Tries each rule in turn: the default device when nothing is saved, then the exact endpoint
    /// id, then stable hardware identity, then the saved name. The first rule that yields a single
    /// device wins.
    /// </summary>
    public static PcMicrophoneResolution ResolveUserMicrophone(
        IEnumerable<AudioEndpointInfo> devices,
        string? preferredId,
        string? preferredName,
        string? preferredContainerId = null,
        string? preferredDeviceInstanceId = null,
        string? preferredHardwareDeviceId = null)
    {
        // Unavailable and FT-710 endpoints are removed up front, so none of the fallback rules
        // below can ever rebind the user's microphone to the radio.
        var candidates = devices.Where(device => !device.IsUnavailable && !device.IsFt710).ToArray();
        if (string.IsNullOrWhiteSpace(preferredId))
        {
            return DefaultUserMicrophone(candidates) is { } defaultDevice
                ? new PcMicrophoneResolution(defaultDevice, PcMicrophoneResolutionKind.Default,
                    "Using the default PC microphone.")
                : new PcMicrophoneResolution(null, PcMicrophoneResolutionKind.Unavailable,
                    "No PC microphone is available.");
        }

        // The exact id is compared ordinally. It wins even if another device shares the same
        // container or name.
        if (candidates.FirstOrDefault(
                device => string.Equals(device.Id, preferredId, StringComparison.Ordinal)) is { } exact)
        {
            return new PcMicrophoneResolution(
                exact,
                PcMicrophoneResolutionKind.ExactEndpoint,
                "Using the selected PC microphone.");
        }

        // Windows endpoint ids can change between headsets or reconnects. Rebind
        // only when exactly one currently-active user microphone carries the
        // same stable container/device identity as the saved selection.
        AudioEndpointInfo? stable = null;
        // The keys are tried from strongest to weakest: container, hardware id, then instance or
        // parent id. Two devices matching one key count as no match, so the next key is tried.
        if (!string.IsNullOrWhiteSpace(preferredContainerId))
            stable = UniqueSafe(candidates, device => SameValue(device.ContainerId, preferredContainerId));
        if (stable is null && !string.IsNullOrWhiteSpace(preferredHardwareDeviceId))
            stable = UniqueSafe(candidates, device => SameValue(device.HardwareDeviceId, preferredHardwareDeviceId));
        if (stable is null && !string.IsNullOrWhiteSpace(preferredDeviceInstanceId))
            stable = UniqueSafe(candidates, device =>
                SameValue(device.DeviceInstanceId, preferredDeviceInstanceId) ||
                SameValue(device.ParentDeviceId, preferredDeviceInstanceId));
        if (stable is not null)
        {
            return new PcMicrophoneResolution(
                stable,
                PcMicrophoneResolutionKind.StableIdentity,
                "The selected PC microphone was rebound after Windows changed its endpoint id.");
        }
        // The name match ignores case under the current culture. As with the other rebinds, it
        // succeeds only when exactly one candidate carries the name.
        if (!string.IsNullOrWhiteSpace(preferredName) &&
            UniqueSafe(candidates, device => string.Equals(device.Name, preferredName,
                StringComparison.CurrentCultureIgnoreCase)) is { } named)
        {
            return new PcMicrophoneResolution(
                named,
                PcMicrophoneResolutionKind.UniqueSavedName,
                "The selected PC microphone was rebound by its unique saved name.");
        }
        return new PcMicrophoneResolution(
            null,
            PcMicrophoneResolutionKind.Unavailable,
            "The selected PC microphone is unavailable. Reconnect it or choose a PC microphone in Audio Setup.");
    }

    /// <summary>
    /// Each fallback tier is looser than the one before. The last tier can return an unavailable
    /// device or one named "USB Audio" when nothing better exists, but never an FT-710 endpoint.
    /// </summary>
    public static AudioEndpointInfo? DefaultListeningDevice(IEnumerable<AudioEndpointInfo> outputs) =>
        outputs.FirstOrDefault(o => !o.IsFt710 && !IsRadioUsb(o.Name) && !o.IsUnavailable)
        ?? outputs.FirstOrDefault(o => !o.IsFt710 && !IsRadioUsb(o.Name))
        ?? outputs.FirstOrDefault(o => !o.IsFt710);

    /// <summary>
    /// Keep applies only when the current endpoint is an available FT-710 with the same id as the
    /// detected one. WarnManual applies when the user manually chose an available non-radio device.
    /// Every other case, including null, unavailable or a different FT-710 id, returns Repair.
    /// </summary>
    public static RadioEndpointDecision DecideRadioEndpoint(
        AudioEndpointInfo? current, AudioEndpointInfo detected, bool manual)
    {
        if (current is not null && !current.IsUnavailable && current.IsFt710 &&
            current.Id == detected.Id)
            return RadioEndpointDecision.Keep;
        if (manual && current is { IsUnavailable: false, IsFt710: false })
            return RadioEndpointDecision.WarnManual;
        return RadioEndpointDecision.Repair;
    }

    /// <summary>
    /// A null id gives false. A match anywhere in the string counts, so ancestor ids that embed the
    /// VID/PID also match.
    /// </summary>
    internal static bool IsFt710Hardware(string? instanceId) =>
        instanceId?.Contains(Ft710UsbHardwareId, StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// Blank values never compare equal, so two endpoints that both lack an id are not paired.
    /// Example: "{1}.ABC" and "abc" compare equal after normalisation and case folding.
    /// </summary>
    static bool SameValue(string? first, string? second) =>
        !string.IsNullOrWhiteSpace(first) && !string.IsNullOrWhiteSpace(second) &&
        string.Equals(NormalizeInstance(first), NormalizeInstance(second), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Needs both the flag and a positive match kind; an endpoint flagged FT-710 with MatchKind
    /// None does not count.
    /// </summary>
    static bool IsPositiveHardwareMatch(AudioEndpointInfo endpoint) =>
        endpoint.IsFt710 && endpoint.MatchKind is
            AudioEndpointMatchKind.DirectPnp or AudioEndpointMatchKind.CorrelatedContainer;

    /// <summary>
    /// At least one side must already be proven FT-710. Sharing any one of the four identity values
    /// is then enough to pair them.
    /// </summary>
    static bool IsPositivePair(AudioEndpointInfo input, AudioEndpointInfo output)
    {
        if (!input.IsFt710 && !output.IsFt710)
            return false;
        return SameValue(input.ContainerId, output.ContainerId) ||
               SameValue(input.HardwareDeviceId, output.HardwareDeviceId) ||
               SameValue(input.ParentDeviceId, output.ParentDeviceId) ||
               SameValue(input.DeviceInstanceId, output.DeviceInstanceId);
    }


    /// <summary>
    /// Leaves endpoints that are already FT-710 untouched, so their original match kind and reason
    /// survive. Others get a copy through `with`, and the input record is not changed.
    /// </summary>
    static AudioEndpointInfo Correlate(
        AudioEndpointInfo endpoint,
        AudioEndpointInfo positivePeer)
    {
        if (!endpoint.IsFt710)
        {
            return endpoint with
            {
                IsFt710 = true,
                MatchKind = AudioEndpointMatchKind.CorrelatedContainer,
                MatchReason = $"paired with positively identified FT-710 endpoint {positivePeer.Id} under the same device/container"
            };
        }
        return endpoint;
    }

    /// <summary>
    /// Strips the four-character "{1}." prefix only when the value starts with it. Any other value
    /// is returned unchanged.
    /// </summary>
    static string NormalizeInstance(string value) =>
        value.StartsWith("{1}.", StringComparison.Ordinal) ? value[4..] : value;

    /// <summary>
    /// No role is passed, so the default device is not moved to the front. FT-710 endpoints come
    /// first, then "USB Audio" names, then the rest by name.
    /// </summary>
    static IReadOnlyList<AudioEndpointInfo> RadioFirst(DataFlow flow, string? validatedContainerId) =>
        Enumerate(flow, _ => true, validatedContainerId: validatedContainerId)
        .OrderBy(device => device.IsFt710 ? 0 : 1)
        .ThenBy(device => IsRadioUsb(device.Name) ? 0 : 1)
        .ThenBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase)
        .ToArray();

    /// <summary>
    /// Open the FT-710's endpoint: the preferred id while it is still active,
    /// otherwise the single active endpoint whose PnP identity is the FT-710's.
    /// A single fresh hardware match may replace a stale id; ambiguity stops the
    /// stream rather than sending complete receive audio to another device.
    /// </summary>
    public static MMDevice SelectRadio(
        MMDeviceEnumerator devices, DataFlow flow, string? preferredId, string? validatedContainerId = null)
    {
        // The saved id is returned whenever it is active, without an FT-710 check. An inactive
        // preferred device is disposed before the search by hardware identity begins.
        if (!string.IsNullOrWhiteSpace(preferredId))
        {
            try
            {
                var preferred = devices.GetDevice(preferredId);
                if (preferred.State == DeviceState.Active) return preferred;
                preferred.Dispose();
            }
            catch { /* stale id; try hardware identity below */ }
        }

        // FT-710 candidates stay open, keyed by endpoint id, so the chosen one can be returned
        // without reopening it. Every other device is disposed at once.
        var active = new List<AudioEndpointInfo>();
        var openable = new Dictionary<string, MMDevice>(StringComparer.Ordinal);
        foreach (var device in devices.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            var info = InspectEndpoint(device, flow, validatedContainerId);
            active.Add(info);
            if (info.IsFt710) openable[info.Id] = device;
            else device.Dispose();
        }

        // SingleFt710 throws when there are zero or several matches. The selected device is
        // removed from the dictionary before the finally block runs, so only the unchosen ones are
        // disposed. If an exception is thrown, every open device is disposed.
        try
        {
            var selected = SingleFt710(active);
            var result = openable[selected.Id];
            openable.Remove(selected.Id);
            return result;
        }
        finally
        {
            foreach (var device in openable.Values) device.Dispose();
        }
    }

    /// <summary>Classify an instantaneous active-endpoint snapshot; unrelated
    /// audio devices are ignored, but more than one FT-710 endpoint is ambiguous.</summary>
    public static AudioEndpointInfo SingleFt710(IEnumerable<AudioEndpointInfo> activeEndpoints)
    {
        // Taking two items is enough to tell one match from many without scanning the whole
        // sequence.
        var matches = activeEndpoints.Where(endpoint => endpoint.IsFt710).Take(2).ToArray();
        return matches.Length == 1
            ? matches[0]
            : throw new InvalidOperationException(matches.Length == 0
                ? "FT-710 USB audio endpoint was not found."
                : "More than one possible FT-710 USB audio endpoint was found.");
    }

    /// <summary>
    /// Tries three sources in turn: the saved id as long as it is active, then the role's default
    /// endpoint if its friendly name passes the predicate, then the first active endpoint in
    /// enumeration order that passes. Each rejected device is disposed, and the caller must dispose
    /// the one returned.
    /// </summary>
    public static MMDevice Select(
        MMDeviceEnumerator devices,
        DataFlow flow,
        string? preferredId,
        Func<string, bool> predicate,
        Role fallbackRole = Role.Multimedia)
    {
        // The predicate is not applied to the saved id, so an explicit choice is honoured even
        // when its name would fail the filter.
        if (!string.IsNullOrWhiteSpace(preferredId))
        {
            try
            {
                var preferred = devices.GetDevice(preferredId);
                if (preferred.State == DeviceState.Active) return preferred;
                preferred.Dispose();
            }
            catch { /* stale or disconnected Windows id — fall back by role */ }
        }

        try
        {
            var fallback = devices.GetDefaultAudioEndpoint(flow, fallbackRole);
            if (fallback.State == DeviceState.Active && predicate(fallback.FriendlyName)) return fallback;
            fallback.Dispose();
        }
        catch { /* no default endpoint; enumerate below */ }

        foreach (var device in devices.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            if (predicate(device.FriendlyName)) return device;
            device.Dispose();
        }
        // This is reached only when no active endpoint's friendly name passes the predicate.
        throw new InvalidOperationException(flow == DataFlow.Capture
            ? "No suitable microphone or radio audio input was found."
            : "No suitable speaker or radio audio output was found.");
    }

    /// <summary>
    /// Tests only the display name, unlike the PnP hardware checks. Any device whose name contains
    /// "USB Audio" counts.
    /// </summary>
    public static bool IsRadioUsb(string name) =>
        name.Contains("USB Audio", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the selection itself is an available FT-710, or when the endpoint actually opened
    /// appears among the current available endpoints as an FT-710 with the same ordinal id.
    /// </summary>
    public static bool IsResolvedFt710(
        AudioEndpointInfo? selected,
        IEnumerable<AudioEndpointInfo> currentEndpoints,
        string resolvedEndpointId) =>
        (selected is not null && !selected.IsUnavailable && selected.IsFt710) ||
        (!string.IsNullOrWhiteSpace(resolvedEndpointId) &&
         currentEndpoints.Any(endpoint => !endpoint.IsUnavailable && endpoint.IsFt710 &&
                                         string.Equals(endpoint.Id, resolvedEndpointId, StringComparison.Ordinal)));

    /// <summary>
    /// Verify the control-path selection against a fresh, instantaneous audio
    /// snapshot and the endpoint this engine actually opened. Old USB-speaker
    /// labels remain ordinary speakers; only a proven FT-710 endpoint maps to
    /// the radio-audio interlocks.
    /// </summary>
    public static RadioEndpointStatus GetRadioEndpointStatus(
        AudioEndpointInfo? selected,
        IEnumerable<AudioEndpointInfo> currentEndpoints,
        string openedEndpointId)
    {
        // Unavailable endpoints are filtered out first, so every later check works only on devices
        // that are present.
        var current = currentEndpoints.Where(endpoint => !endpoint.IsUnavailable).ToArray();
        // If the selection does not qualify, the opened endpoint must be the reason the check
        // passed. That guarantees First finds it and does not throw.
        if (IsResolvedFt710(selected, current, openedEndpointId))
            return new(RadioEndpointStatusKind.Ft710Verified,
                selected is { IsUnavailable: false, IsFt710: true }
                    ? selected
                    : current.First(endpoint => endpoint.IsFt710 &&
                        string.Equals(endpoint.Id, openedEndpointId, StringComparison.Ordinal)));
        // UsbAudioActive needs a selection named "USB Audio" that is the very endpoint opened and
        // is still present in the snapshot. Any mismatch falls through to NotSelected.
        if (selected is { IsUnavailable: false } &&
            IsRadioUsb(selected.Name) &&
            !string.IsNullOrWhiteSpace(openedEndpointId) &&
            string.Equals(selected.Id, openedEndpointId, StringComparison.Ordinal) &&
            current.Any(endpoint => string.Equals(endpoint.Id, selected.Id, StringComparison.Ordinal)))
            return new(RadioEndpointStatusKind.UsbAudioActive, selected);

        return new(RadioEndpointStatusKind.NotSelected, selected);
    }

    /// <summary>
    /// Each property read returns null when the property is missing or fails to read. The
    /// controller id falls back to the instance id, and the parent id prefers the PnP tree result
    /// over the raw property.
    /// </summary>
    public static AudioEndpointInfo InspectEndpoint(
        MMDevice device,
        DataFlow flow,
        string? validatedContainerId = null)
    {
        var id = ReadString(device, PropertyKeys.PKEY_Device_InstanceId);
        var controllerId = ReadString(device, PropertyKeys.PKEY_Device_ControllerDeviceId);
        var parentId = ReadString(device, ParentKey);
        var container = ReadContainer(device);
        var ancestors = PnpDeviceTree.Resolve(new[] { id, controllerId, parentId });
        var controller = controllerId ?? id;
        var parent = ancestors.ParentDeviceId ?? parentId;
        // IsFt710 starts false and MatchKind starts as None, so only ClassifyEndpoint decides the
        // radio identity. The unavailable flag comes from the device state being anything but
        // Active.
        return ClassifyEndpoint(new AudioEndpointInfo(
            device.ID, device.FriendlyName, device.State != DeviceState.Active,
            controller, false, parent,
            container, ancestors.Ft710DeviceId, AudioEndpointMatchKind.None,
            null, ancestors.AncestorDeviceIds, ancestors.Ft710MatchDepth),
            validatedContainerId,
            ancestors.HardwareIds.Any(IsFt710Hardware) ? Ft710UsbHardwareId : null);
    }

    /// <summary>
    /// Apply the identity contract to a reported endpoint. Hardware matches are
    /// positive even when no container has been validated yet; a container match
    /// is secondary evidence only for a different direct/ancestor identity.
    /// </summary>
    public static AudioEndpointInfo ClassifyEndpoint(
        AudioEndpointInfo endpoint,
        string? validatedContainerId = null,
        string? additionalHardwareId = null)
    {
        // A hardware match can come from the instance id, the parent id, the hardware id, or the
        // extra id from the ancestor hardware ids.
        var hardware = IsFt710Hardware(endpoint.DeviceInstanceId) ||
                       IsFt710Hardware(endpoint.ParentDeviceId) ||
                       IsFt710Hardware(endpoint.HardwareDeviceId) ||
                       IsFt710Hardware(additionalHardwareId);
        // The container is checked only when hardware did not match, so DirectPnp always takes
        // precedence. A null validated container never matches.
        var container = !hardware && SameValue(endpoint.ContainerId, validatedContainerId);
        var kind = hardware ? AudioEndpointMatchKind.DirectPnp
            : container ? AudioEndpointMatchKind.CorrelatedContainer
            : AudioEndpointMatchKind.None;
        // The reason adds the hardware device id in parentheses only when one is known.
        var reason = hardware
            ? $"accepted: {Ft710UsbHardwareId} found in PnP identity" +
              (endpoint.HardwareDeviceId is null ? "" : $" ({endpoint.HardwareDeviceId})")
            : container
                ? $"accepted: container {endpoint.ContainerId} matches the previously validated FT-710"
                : "rejected: FT-710 VID/PID not found in endpoint or PnP ancestry";
        // The copy sets IsFt710, MatchKind and MatchReason together, so the three fields stay
        // consistent.
        return endpoint with { IsFt710 = hardware || container, MatchKind = kind, MatchReason = reason };
    }

    /// <summary>
    /// Any exception from the property store is swallowed and returns null. A present property
    /// whose value is null also returns null.
    /// </summary>
    static string? ReadString(MMDevice device, PropertyKey key)
    {
        try { return device.Properties.Contains(key) ? device.Properties[key].Value?.ToString() : null; }
        catch { return null; }
    }

    static string? ReadContainer(MMDevice device)
    {
        try
        {
            if (!device.Properties.Contains(ContainerIdKey)) return null;
            var value = device.Properties[ContainerIdKey].Value;
            // Guid values and parseable strings are both written in "D" form, so the two forms
            // compare equal later. Other value types fall back to ToString.
            return value switch
            {
                Guid guid => guid.ToString("D"),
                string text when Guid.TryParse(text, out var guid) => guid.ToString("D"),
                null => null,
                _ => value.ToString()
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Failures are swallowed at two levels. A missing default endpoint only leaves preferredId
    /// null, and a failure of the whole audio stack returns whatever had been collected.
    /// </summary>
    static IReadOnlyList<AudioEndpointInfo> Enumerate(
        DataFlow flow, Func<string, bool> predicate, Role? preferredRole = null,
        bool radioLast = false, string? validatedContainerId = null)
    {
        var list = new List<AudioEndpointInfo>();
        string? preferredId = null;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (preferredRole is Role role)
            {
                try { using var d = enumerator.GetDefaultAudioEndpoint(flow, role); preferredId = d.ID; }
                catch { /* no default; still enumerate the rest */ }
            }
            // Each device is disposed as soon as it is read. The predicate sees the friendly name
            // before the costlier inspection runs.
            foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
            {
                using (device)
                {
                    if (!predicate(device.FriendlyName)) continue;
                    list.Add(InspectEndpoint(device, flow, validatedContainerId));
                }
            }
        }
        catch { /* no audio stack */ }
        // Sort keys in order: "USB Audio" names go last when radioLast is set, then the default
        // device, then the name. Example: for Speakers, a default device named "USB Audio" still
        // sorts after every other speaker.
        return list
            .OrderBy(device => radioLast && IsRadioUsb(device.Name) ? 1 : 0)
            .ThenBy(device => device.Id == preferredId ? 0 : 1)
            .ThenBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns the match only when exactly one exists. Zero matches and two or more both return
    /// null, and only the first two matches are examined.
    /// </summary>
    internal static AudioEndpointInfo? UniqueSafe(
        AudioEndpointInfo[] source,
        Func<AudioEndpointInfo, bool> match)
    {
        var matches = source.Where(match).Take(2).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }
}
