/*
 * Checks FirewallSetup.Evaluate on sets of rules, with Private as the active profile, port 50710
 * and a fixed program path. Each case reports whether the setup needs attention and whether a
 * repair could help.
 */
using FT710Remote.Infrastructure;

namespace FT710Remote.Tests.Infrastructure;

public class FirewallSetupTests
{
    private const string Program = @"C:\Program Files\710 Console\710Console.exe";
    private const int Private = 2, Public = 4;

    private static FirewallRuleInfo Rule(bool allow, string ports = "50710", string program = Program, int profiles = Private) =>
        new("rule", true, true, allow, profiles, 6, ports, program);

    private static (bool NeedsAttention, bool CanRepair) Status(params FirewallRuleInfo[] rules)
    {
        var status = FirewallSetup.Evaluate(rules, Private, Program, 50710, false);
        return (status.NeedsAttention, status.CanRepair);
    }

    [Fact]
    public void AnAllowingRuleForTheProgramAndPortInAnActiveProfileLetsClientsInAndABlockingRuleWins()
    {
        // A port range that holds 50710 counts, and so does "*" with an empty program.
        Assert.Equal((false, false), Status(Rule(true, "50000-51000")));
        Assert.Equal((false, false), Status(Rule(true, "*", "")));
        // Each rule misses one thing (profile, port or program), so attention is needed and a
        // repair can help.
        Assert.Equal((true, true), Status(Rule(true, profiles: Public), Rule(true, "4532"), Rule(true, program: @"C:\Other\other.exe")));
        // A blocking rule for any port and program outweighs the allowing one, so attention is
        // needed but a repair cannot fix it.
        Assert.Equal((true, false), Status(Rule(true), Rule(false, "*", "")));
    }
}
