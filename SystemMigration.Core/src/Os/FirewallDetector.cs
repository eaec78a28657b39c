/*
 * Reports whether any firewall product listed in the root\SecurityCenter2 namespace is switched
 * on, by querying its FirewallProduct objects through the injected client and decoding each
 * productState.
 */
using System.Linq;

namespace SystemMigration.Core.Os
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
            return
                _managementClient.QueryObjects("root\\SecurityCenter2", "SELECT * FROM FirewallProduct").Any(
                    m => GetProductState(m) == ProductState.On);
        }

        private static ProductState GetProductState(IManagementObject managementObject)
        {
            // Bits 12 to 15 hold the state: 0x1000 masked with 0xF000 and shifted right by 12
            // gives 1, which is On.
            return (ProductState)(((uint)managementObject.GetValue("productState") & 0xF000) >> 0xc);
        }

        internal enum ProductState
        {
            Off = 0x0,
            On = 0x1,
            Snoozed = 0x2
        }
    }
}
