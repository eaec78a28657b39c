/*
 * Lists the firewall providers found, with error text when gathering them failed.
 */
#nullable enable

namespace SystemMigration.Services;

public class FirewallReport
{
    public string? Error { get; set; }
    public List<FirewallProvider> Providers { get; } = new();
}
