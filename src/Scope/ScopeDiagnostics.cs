using FT710Remote.Infrastructure;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace FT710Remote.Scope;

/// <summary>
/// Diagnostic result containing the error code, title, advice, suggested fix, and report.
/// </summary>
/// <param name="Code">Diagnostic code (e.g., "SC00", "SC01", etc.). SC00 is healthy, others are degraded states.</param>
/// <param name="Healthy">Whether the scope is working correctly.</param>
/// <param name="Title">Brief description of the scope status.</param>
/// <param name="Advice">User-friendly guidance on how to fix issues.</param>
/// <param name="Fix">Suggested automatic fix action.</param>
/// <param name="Report">Detailed diagnostic text for support/logging.</param>
public sealed record ScopeCheckResult(string Code, bool Healthy, string Title, string Advice, ScopeFix Fix, string Report);

/// <summary>
/// Diagnoses why the radio scope is not showing data.
/// Checks the drivers, the USB devices, the FT4222 interface and whether frames arrive.
///
/// Scope code reference (SC00-SC99):
///   SC00 - Healthy, data flowing
///   SC01 - FTDI driver library would not load
///   SC02 - FT4222 library missing from the app
///   SC03 - Driver installed but no spectrum device reported
///   SC04 - A different FTDI device was found
///   SC05 - Spectrum interface open in another program
///   SC06 - Spectrum interface failed to initialise
///   SC07 - Interface open but no data arriving
///   SC08 - Spectrum interface not visible on USB
///   SC09 - Spectrum interface has no working driver
///   SC10 - Demo mode (no scope exists)
///   SC11 - Radio switched off
///   SC12 - Radio not connected
///   SC13 - SCU-LAN10 spectrum output switched off
///   SC99 - Scope not running (fallback / generic)
/// </summary>
public static class ScopeDiagnostics
{
    /// <summary>
    /// Tests radio scope availability by probing drivers and devices,
    /// then monitoring for 1.5 seconds to see if frames begin to arrive.
    /// </summary>
    /// <param name="radio">Radio service instance used to query scope health and state.</param>
    /// <returns>A diagnostic result with error code, advice, and support report.</returns>
    public static async Task<ScopeCheckResult> RunAsync(Radio.RadioService radio)
    {
        // The probe runs before the 1.5 second wait, so the driver and device findings come from
        // the start of the check while frame flow is judged at the end.
        var probe = Ft4222ScopeReader.Probe();
        // Frames are compared across the wait instead of using a single snapshot, because a
        // running reader with a stale count is not delivering data.
        var before = radio.ScopeHealth;
        await Task.Delay(1500);
        var after = radio.ScopeHealth;
        // Both conditions are needed: a stopped reader whose count still differs is not flowing,
        // and a running reader whose count did not rise is reported as a fault further down.
        bool flowing = after.Running && after.Frames > before.Frames;

        // The report gets the before snapshot too, so support can see the frame counts at both
        // ends of the wait.
        var (code, healthy, title, advice, fix) = Classify(radio.State, probe, after, flowing);
        return new ScopeCheckResult(code, healthy, title, advice, fix, Report(code, title, radio.State, probe, before, after));
    }

    /// <summary>
    /// Classifies scope state based on driver status, device enumeration, and frame flow.
    /// Returns a diagnostic code (SC00-SC99) and corresponding remediation advice.
    /// </summary>
    /// <param name="state">Current radio connection and model state.</param>
    /// <param name="probe">Driver and USB device enumeration results.</param>
    /// <param name="scope">Scope health (running, status, frame count).</param>
    /// <param name="flowing">Whether frames were observed to increase during monitoring.</param>
    /// <returns>A tuple of (code, healthy, title, advice, fix) to populate the check result.</returns>
    private static (string code, bool healthy, string title, string advice, ScopeFix fix) Classify(
        Radio.RadioState state, Ft4222ScopeReader.ProbeResult probe, (bool Running, string Status, long Frames) scope, bool flowing)
    {
        // Demo mode is checked first because there is no real scope, and every later check would
        // produce a misleading driver or USB code.
        if (state.Mock)
        {
            return (
                "SC10",
                false,
                "Demo mode",
                "The app is in demo mode, so there is no radio scope to check. Connect to the radio first.",
                ScopeFix.None);
        }

        // Arriving frames prove the whole chain works, so this wins over any probe result, even if
        // a library or device check would otherwise fail.
        if (flowing)
        {
            return (
                "SC00",
                true,
                "Scope is working",
                "The radio is sending spectrum data and the app is receiving it.",
                ScopeFix.None);
        }

        // The driver and library have to be present before anything about the device
        // is worth reporting; everything from here down depends on them.
        if (!probe.DriverLoaded)
        {
            return (
                "SC01",
                false,
                "Spectrum driver is not installed",
                "The FTDI library the spectrum uses would not load. Reinstall the drivers below, then unplug the radio's USB cable and plug it back in.",
                ScopeFix.ReinstallDrivers);
        }
        if (!probe.LibraryLoaded)
        {
            return (
                "SC02",
                false,
                "Spectrum library is missing from the app",
                "LibFT4222-64.dll is missing or damaged. Uninstall 710 Console and install it again from radio-app.example.",
                ScopeFix.None);
        }

        // Powered is compared with false so that an unknown power state does not count as switched
        // off and falls through to the later checks.
        if (probe.Devices.Count == 0 && state.Connected && state.Powered == false)
        {
            return (
                "SC11",
                false,
                "The radio is switched off",
                "The spectrum interface is powered by the radio. Switch the FT-710 on, then check again.",
                ScopeFix.None);
        }

        // When the radio is not connected, nothing later can be diagnosed reliably. The advice
        // asks the user to check again once connected.
        if (probe.Devices.Count == 0 && !state.Connected)
        {
            return (
                "SC12",
                false,
                "The radio is not connected",
                "The spectrum interface only appears while the FT-710 is switched on and plugged in. Switch it on, connect from the Radio menu, then check again. If it is on and connected and this still shows, check again once connected for the full diagnosis.",
                ScopeFix.None);
        }

        // This is checked even when FTDI devices are listed, because the radio withholds spectrum
        // data whenever the setting is OFF. An unknown setting (null) is not treated as OFF.
        if (state.Connected && state.ScuLan10 == false)
        {
            return (
                "SC13",
                false,
                "The radio's spectrum output is switched off",
                "The FT-710 menu setting SCU-LAN10 (Operation Setting > General) is OFF, and the radio only provides its spectrum to a PC while it is ON. The button below switches it on for you.",
                ScopeFix.TurnOnScopeOutput);
        }

        // Nothing on USB at all: the radio is on and wired in, but its interface is invisible to Windows.
        if (probe.Devices.Count == 0 && probe.PnpDevices.Count == 0)
        {
            return (
                "SC08",
                false,
                "Windows cannot see the radio's spectrum interface",
                "The radio is connected for control, but its spectrum interface is not showing up on USB at all. Unplug the radio's USB cable, wait ten seconds and plug it in again. If that does not help, plug it directly into a different USB port on the PC - not through a hub or dock - and restart the PC with the radio switched on.",
                ScopeFix.None);
        }

        // The interface is known to Windows but has no working driver: the yellow
        // triangle you see in Device Manager.
        if (probe.Devices.Count == 0 && probe.PnpDevices.Any(d => d.ErrorCode != 0 || !d.Service.Equals("FTDIBUS", StringComparison.OrdinalIgnoreCase)))
        {
            // This case applies when enumeration is empty but a Plug and Play entry exists with a
            // problem code or a service other than FTDIBUS.
            return (
                "SC09",
                false,
                "Windows sees the spectrum interface but has no working driver for it",
                "In Device Manager it shows under Other devices with a warning sign. Reinstall the drivers below, accept the Windows prompt, then unplug the radio's USB cable and plug it back in.",
                ScopeFix.ReinstallDrivers);
        }

        // With no FTDI devices, any Plug and Play entries reaching this point have no problem code
        // and use FTDIBUS, so the driver is in place but nothing is listed.
        if (probe.Devices.Count == 0)
        {
            return (
                "SC03",
                false,
                "The radio's spectrum interface is not showing up",
                "The driver is installed but Windows reports no spectrum device. Check the radio is switched on, unplug its USB cable, wait ten seconds and plug it back in. If that does not help, restart the PC with the radio connected, or reinstall the drivers below.",
                ScopeFix.ReinstallDrivers);
        }

        // Devices exist, but none is the FT4222. Binding it to device makes the interface
        // available to the checks below.
        if (probe.Ft4222 is not { } device)
        {
            return (
                "SC04",
                false,
                "A different FTDI device was found",
                "Windows sees FTDI hardware, but not the FT-710's spectrum interface. Check the USB cable goes to the FT-710 and not another device. The devices found are listed in the report.",
                ScopeFix.ReinstallDrivers);
        }

        // An open handle only counts as another program's when this app's reader is not running,
        // since a running reader may be the one holding it.
        if (device.OpenElsewhere && !scope.Running)
        {
            return (
                "SC05",
                false,
                "Another program is using the spectrum interface",
                "Only one program can read the scope at a time. Close any other radio software - Yaesu's own tools, SCU-LAN10, or a second copy of 710 Console - then restart the scope.",
                ScopeFix.RestartScope);
        }

        // Status text is matched by substring, so a null status becomes empty and matches none of
        // the patterns.
        string status = scope.Status ?? "";
        // "failed" is tested before the waiting and sync patterns, so a status containing both
        // words is reported as SC06.
        bool failed = status.Contains("failed", StringComparison.OrdinalIgnoreCase);
        if (failed)
        {
            return (
                "SC06",
                false,
                "The spectrum interface would not start",
                $"The interface was found but refused to initialise ({status}). Restart the scope; if it keeps failing, unplug the radio's USB cable and plug it back in.",
                ScopeFix.RestartScope);
        }

        // Reaching this point means frames did not increase. A running reader or a waiting or sync
        // status therefore means the interface is open but silent.
        if (status.Contains("waiting", StringComparison.OrdinalIgnoreCase)
            || status.Contains("sync", StringComparison.OrdinalIgnoreCase)
            || scope.Running)
        {
            return (
                "SC07",
                false,
                "Connected, but no spectrum data is arriving",
                "The app has the spectrum interface open but the radio is not sending data. Check the radio is switched on and showing its own scope, then restart the scope.",
                ScopeFix.RestartScope);
        }

        // This is the fallback for a reader that is stopped with an unrecognised or empty status.
        return (
            "SC99",
            false,
            "The scope is not running",
            $"The last status was: {(status.Length > 0 ? status : "none")}. Restart the scope; if that does not help, send the report to support.",
            ScopeFix.RestartScope);
    }

    /// <summary>
    /// Formats the diagnostic report for support or detailed logging.
    /// </summary>
    /// <param name="code">Diagnostic code (SC00-SC99).</param>
    /// <param name="title">Scope status title from classification.</param>
    /// <param name="state">Radio connection state.</param>
    /// <param name="probe">Driver and USB enumeration results.</param>
    /// <param name="before">Scope health at start of monitoring.</param>
    /// <param name="after">Scope health at end of monitoring.</param>
    /// <returns>Multi-line diagnostic report with timestamps, version info, driver status, and frame counters.</returns>
    private static string Report(string code, string title, Radio.RadioState state, Ft4222ScopeReader.ProbeResult probe,
        (bool Running, string Status, long Frames) before, (bool Running, string Status, long Frames) after)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"710 Console scope check - {code}: {title}");
        // Local time is used, so the report matches the user's clock, not UTC.
        sb.AppendLine($"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"App version: {UpdateService.CurrentVersion.ToString(3)}");
        sb.AppendLine($"Windows: {Environment.OSVersion.VersionString}");
        // ScuLan10 is nullable. Null prints "unknown" so the report can tell an unread setting
        // apart from OFF.
        sb.AppendLine($"Radio connected: {state.Connected}   Model: {(state.Model.Length > 0 ? state.Model : "-")}   SCU-LAN10: {(state.ScuLan10 is { } on ? (on ? "ON" : "OFF") : "unknown")}");
        sb.AppendLine($"FTDI library loaded: {probe.DriverLoaded}   FT4222 library loaded: {probe.LibraryLoaded}");
        sb.AppendLine($"Windows USB entries for the FT4222 ({probe.PnpDevices.Count}):");
        foreach (var p in probe.PnpDevices)
        {
            sb.AppendLine($"  - {p.Name}   driver={(p.Service.Length > 0 ? p.Service : "none")}   problem code={p.ErrorCode}");
        }

        sb.AppendLine($"FTDI devices ({probe.Devices.Count}):");
        foreach (var d in probe.Devices)
        {
            sb.AppendLine($"  - {d.Description}{(d.OpenElsewhere ? "  [open]" : "")}");
        }

        // Both frame counts are shown so support can see whether any frames arrived during the
        // wait.
        sb.AppendLine($"Scope reader: running={after.Running}, status=\"{after.Status}\", frames {before.Frames} -> {after.Frames}");
        return sb.ToString();
    }
}
