using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace FT710Remote.Infrastructure;

/// <summary>
/// Windows Firewall and direct remote hosting: reads the rules (HNetCfg.FwPolicy2) to tell
/// whether other computers can reach this program on its TCP port, and adds an allowing rule.
/// Adding needs administrator rights, so the program starts a second copy of itself elevated
/// with "--firewall-allow PORT", which App.OnStartup hands to TryRunCommandLine and exits.
/// </summary>
public static class FirewallSetup
{
    private const string Switch = "--firewall-allow";
    private const int ProtocolTcp = 6, ProtocolAny = 256, DirectionIn = 1, ActionAllow = 1, AllProfiles = 0x7FFFFFFF;
    private const int ErrorCancelled = 1223;

    private static string RuleName(bool dev) => dev ? "710 Console DEV direct remote" : "710 Console direct remote";

    /// <summary>The elevated copy's work: true when the switch was given, with the exit code.</summary>
    public static bool TryRunCommandLine(string[] args, out int exitCode)
    {
        exitCode = 0;
        int at = Array.IndexOf(args, Switch);
        if (at < 0)
        {
            return false;
        }
        if (at + 1 >= args.Length || !int.TryParse(args[at + 1], NumberStyles.None, CultureInfo.InvariantCulture, out int port) || port is < 1 or > 65535)
        {
            exitCode = 2;
            return true;
        }
        try
        {
            AddRule(Environment.ProcessPath ?? "", port, BuildFlavor.IsDev);
        }
        catch (Exception)
        {
            exitCode = 1;
        }
        return true;
    }

    public static FirewallStatus Check(string program, int port, bool dev) => EvaluateF1Access(program, port, dev);

    public static FirewallStatus EvaluateF1Access(string program, int port, bool dev)
    {
        List<FirewallRuleInfo> rules;
        int profiles;
        try
        {
            (rules, profiles) = ReadRules();
        }
        catch (Exception ex)
        {
            return new FirewallStatus($"Windows Firewall could not be read ({ex.Message}).", true, true);
        }
        return Evaluate(rules, profiles, program, port, dev);
    }

    /// <summary>
    /// A rule counts when it is on, inbound, in a profile now active, for TCP (or any protocol),
    /// covers the port and is for this program (or any). A blocking rule wins over any allowing
    /// one, as in Windows Firewall itself, and isn't the program's to remove.
    /// </summary>
    internal static FirewallStatus Evaluate(IEnumerable<FirewallRuleInfo> rules, int activeProfiles, string program, int port, bool dev)
    {
        var covering = rules.Where(rule => rule.Enabled && rule.Inbound && (rule.Profiles & activeProfiles) != 0
            && rule.Protocol is ProtocolTcp or ProtocolAny && CoversPort(rule.LocalPorts, port)
            && (rule.ApplicationName is "" or "*" || string.Equals(Environment.ExpandEnvironmentVariables(rule.ApplicationName), program, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (covering.FirstOrDefault(rule => !rule.Allow) is { } block)
        {
            return new FirewallStatus($"The Windows Firewall rule \"{block.Name}\" blocks incoming connections on TCP port {port}.", true, false);
        }
        return covering.Count > 0
            ? new FirewallStatus($"Windows Firewall lets other computers connect on TCP port {port}.", false, false)
            : new FirewallStatus($"No Windows Firewall rule lets other computers connect on TCP port {port}. Allow adds the rule \"{RuleName(dev)}\".", true, true);
    }

    /// <summary>"*" or nothing is every port; otherwise a comma list of ports and ranges "a-b".</summary>
    private static bool CoversPort(string ports, int port) =>
        ports is "" or "*" || ports.Split(',').Any(part =>
        {
            var ends = part.Trim().Split('-');
            return int.TryParse(ends[0], out int low) && int.TryParse(ends[^1], out int high) && port >= low && port <= high;
        });

    /// <summary>Starts the elevated copy that adds the rule, and waits for it.</summary>
    public static async Task<FirewallStatus> ConfigureElevatedAsync(int port)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath ?? "", $"{Switch} {port}")
            {
                UseShellExecute = true,
                Verb = "runas",
            })!;
            await process.WaitForExitAsync();
            return process.ExitCode == 0
                ? new FirewallStatus($"Windows Firewall now lets other computers connect on TCP port {port}.", false, false)
                : new FirewallStatus($"The firewall rule could not be added (code {process.ExitCode}).", true, true);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return new FirewallStatus("Windows did not give permission, so the firewall was not changed.", true, true);
        }
        catch (Exception ex)
        {
            return new FirewallStatus($"The firewall rule could not be added: {ex.Message}", true, true);
        }
    }

    private static (List<FirewallRuleInfo> Rules, int ActiveProfiles) ReadRules()
    {
        dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!)!;
        var rules = new List<FirewallRuleInfo>();
        foreach (dynamic rule in policy.Rules)
        {
            rules.Add(new FirewallRuleInfo((string)rule.Name, (bool)rule.Enabled, (int)rule.Direction == DirectionIn,
                (int)rule.Action == ActionAllow, (int)rule.Profiles, (int)rule.Protocol,
                (string?)rule.LocalPorts ?? "", (string?)rule.ApplicationName ?? ""));
        }
        return (rules, (int)policy.CurrentProfileTypes);
    }

    /// <summary>Replaces the program's rule: one rule of that name, for this program and port.</summary>
    private static void AddRule(string program, int port, bool dev)
    {
        dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!)!;
        string name = RuleName(dev);
        foreach (dynamic existing in policy.Rules)
        {
            if ((string)existing.Name == name)
            {
                policy.Rules.Remove(name);
                break;
            }
        }
        dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true)!)!;
        rule.Name = name;
        rule.Description = "Direct remote operation of 710 Console (LAN/VPN)";
        rule.ApplicationName = program;
        rule.Protocol = ProtocolTcp;
        rule.LocalPorts = port.ToString(CultureInfo.InvariantCulture);
        rule.Direction = DirectionIn;
        rule.Action = ActionAllow;
        rule.Profiles = AllProfiles;
        rule.Enabled = true;
        policy.Rules.Add(rule);
    }
}
