/*
 * Runs SystemInfo over WMI and this machine's network interfaces. It checks that the processor,
 * memory, disk and interface-type queries give sensible values. It also checks that antivirus
 * status follows the instances written into the Security Center antivirus class.
 */
using System.Management;
using System.Net.NetworkInformation;

namespace SystemMigration.Services.Tests;

// SystemInfo as the program builds it, over WMI and the network interfaces of this machine.
public class SystemInfoTests
{
    private readonly SystemInfo _systemInfo = new(new ManagementClient(), new NetworkInterfaceProvider());

    [Fact]
    public void ReadsThisMachine()
    {
        Assert.True(_systemInfo.GetProcessorInfo().Count > 0);
        Assert.True(_systemInfo.GetTotalMemoryInBytes() > 0);
        Assert.True(_systemInfo.GetTotalDiskSpaceGb() > 0);
        Assert.Equal(NetworkInterfaceType.Loopback, _systemInfo.GetNetworkInterfaceType("127.0.0.1"));
        // This address is in a range set aside for documentation, so no local interface owns it
        // and the lookup gives Unknown.
        Assert.Equal(NetworkInterfaceType.Unknown, _systemInfo.GetNetworkInterfaceType("192.0.2.255"));
    }

    [Fact]
    public void AntivirusCountsOnlyWhenAProductIsOn()
    {
        // With no product added the check is false. The first added state still leaves it false,
        // and only the second makes it true.
        Assert.False(_systemInfo.IsAntivirusEnabled());

        AddAntivirus("Snoozed AV", 0x2000u);
        Assert.False(_systemInfo.IsAntivirusEnabled());
        AddAntivirus("Acme AV", 0x1100u);
        Assert.True(_systemInfo.IsAntivirusEnabled());
    }

    private static void AddAntivirus(string name, uint productState)
    {
        // CreateInstance builds an unsaved instance; Put writes it to the namespace so the next
        // query sees it.
        var product = new ManagementClass(@"root\SecurityCenter2:AntiVirusProduct").CreateInstance();
        product["displayName"] = name;
        product["productState"] = productState;
        product.Put();
    }
}
