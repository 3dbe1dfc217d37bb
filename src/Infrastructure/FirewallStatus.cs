namespace FT710Remote.Infrastructure;

/// <summary>
/// What Windows Firewall does to direct remote connections, in words for the user; whether it
/// stands in their way, and whether the program's own rule (added with Windows' permission)
/// would clear it.
/// </summary>
public sealed record FirewallStatus(string Message, bool NeedsAttention, bool CanRepair);
