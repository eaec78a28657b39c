/*
 * Holds one firewall provider's name plus free-form metadata keyed by string.
 */
#nullable enable

namespace SystemMigration.Services;

 public class FirewallProvider
{
    public required string Name { get; init; }
    public Dictionary<string, object> Metadata { get; } = new();
}
