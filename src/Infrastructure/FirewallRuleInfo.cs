/*
 * Immutable value-equality record carrying one firewall rule's settings, with profiles and
 * protocol as raw integers.
 */
namespace FT710Remote.Infrastructure;

internal sealed record FirewallRuleInfo(
    string Name,
    bool Enabled,
    bool Inbound,
    bool Allow,
    int Profiles,
    int Protocol,
    string LocalPorts,
    string ApplicationName);
