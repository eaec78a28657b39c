/*
 * Immutable pair of a firewall product's name and enabled flag, built by FirewallDetector.
 */
using System.Management;

namespace SystemMigration.Services
{
    public class FirewallProduct
    {
        public string Name { get; }
        public bool IsEnabled { get; }

        public FirewallProduct(string name, bool isEnabled)
        {
            Name = name;
            IsEnabled = isEnabled;
        }
    }
}
