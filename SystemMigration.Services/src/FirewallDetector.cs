/*
 * Queries the WMI namespace root\SecurityCenter2 for FirewallProduct instances through the
 * injected client and maps each one to its name and an enabled flag. Each call to either public
 * method issues a new query, since nothing is cached.
 */
using SystemMigration.Services;
using System.Collections.Generic;
using System.Linq;

namespace SystemMigration.Services
{
    public class FirewallDetector
    {
        private readonly IManagementClient _managementClient;

        public FirewallDetector(IManagementClient managementClient)
        {
            _managementClient = managementClient;
        }

        public bool HasEnabledThirdPartyFirewall()
        {
            // Any stops at the first enabled product; with no products found it returns false.
            return GetAllFirewallProducts().Any(m => m.IsEnabled);
        }

        public IEnumerable<FirewallProduct> GetAllFirewallProducts()
        {
            return GetAllFirewallProductObjects().Select(GetProduct);
        }

        private IEnumerable<IManagementObject> GetAllFirewallProductObjects()
        {
            return _managementClient.QueryObjects(@"root\SecurityCenter2", "SELECT * FROM FirewallProduct");
        }

        private static FirewallProduct GetProduct(IManagementObject managementObject)
        {
            var name = managementObject.GetValue<string>("Name");
            // Only the On state counts as enabled; every other state maps to false.
            var hasEnabledFirewall = SecurityProduct.GetState(managementObject) == SecurityProductState.On;

            return new FirewallProduct(name, hasEnabledFirewall);
        }
    }
}
