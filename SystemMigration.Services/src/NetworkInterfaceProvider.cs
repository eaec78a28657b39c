/*
 * Wraps the interfaces the system reports at call time. Each wrapper reads its addresses from the
 * live interface whenever Addresses is enumerated, so the results can differ between reads.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace SystemMigration.Services;

/// <summary>
/// Lists the machine's network interfaces and wraps each so callers depend only on
/// INetworkInterface.
/// </summary>
public class NetworkInterfaceProvider : INetworkInterfaceProvider
{
    public IEnumerable<INetworkInterface> GetAllNetworkInterfaces()
    {
        // Select is lazy, so each enumeration of the result creates new wrappers over the same
        // interface array.
        return NetworkInterface.GetAllNetworkInterfaces().Select(m => new SystemNetworkInterface(m));
    }

    private class SystemNetworkInterface : INetworkInterface
    {
        private readonly NetworkInterface _networkInterface;

        public SystemNetworkInterface(NetworkInterface networkInterface)
        {
            _networkInterface = networkInterface;
        }

        public IEnumerable<IPAddress> Addresses => _networkInterface.GetIPProperties().UnicastAddresses.Select(m => m.Address);

        public NetworkInterfaceType Type => _networkInterface.NetworkInterfaceType;
    }
}
