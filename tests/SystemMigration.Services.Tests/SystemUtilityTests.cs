/*
 * Tests SystemUtility's machine checks: battery power, firewall status and report, whether the
 * Windows Firewall blocks this program, and Bluetooth LE support. Each check is called after
 * setting the static state it reads: WSCProductList.Registered, SMNativeUtilities.PowerSupplyPath,
 * BluetoothAdapter.Default and the firewall policy. RecordingAnalyticsClient keeps every sent
 * event in a list so that tests can count and inspect warnings. Its opt status and collection
 * members do nothing.
 */
using System.Diagnostics;
using NetFwTypeLib;
using SMNativeUtils;
using SystemMigration.Analytics;
using Windows.Devices.Bluetooth;
using wscAPILib;

namespace SystemMigration.Services.Tests;

/// <summary>Records what the code sends, so a test can see the warnings.</summary>
internal class RecordingAnalyticsClient : IAnalyticsClient
{
    /// <summary>
    /// SendEvent and SendEvents both append here, in call order.
    /// </summary>
    public List<Event> Events { get; } = new();
    public void SetOptStatus(OptStatus optStatus) { }
    public OptStatus GetOptStatus() => OptStatus.Unknown;
    public void SendEvent(Event @event) => Events.Add(@event);
    public void SendEvents(IEnumerable<Event> events) => Events.AddRange(events);
    public void TriggerCollection() { }
}

// The checks read the machine state that the stand-ins hold (Security Center, the firewall policy,
// the power supplies, the Bluetooth adapter).
public class SystemUtilityTests
{
    private readonly RecordingAnalyticsClient _analytics = new();
    private readonly SystemUtility _systemUtility;

    public SystemUtilityTests()
    {
        _systemUtility = new SystemUtility(_analytics);
        // xUnit builds a new instance for each test, so this clear runs before every test and
        // drops products that a previous test registered.
        WSCProductList.Registered.Clear();
    }

    /// <summary>
    /// Returns the product it adds to the shared list so that a test can change its state
    /// afterwards, as the first test does with ProductState.
    /// </summary>
    private static WscProduct RegisterFirewall(string name, string remediationPath, WSC_SECURITY_PRODUCT_STATE state)
    {
        var product = new WscProduct { Provider = WSC_SECURITY_PROVIDER.WSC_SECURITY_PROVIDER_FIREWALL, ProductName = name, RemediationPath = remediationPath, ProductState = state };
        WSCProductList.Registered.Add(product);
        return product;
    }

    [Fact]
    public async Task ChecksReportBatteryFirewallAndBluetoothLe()
    {
        // A temporary tree laid out like the power-supply directory: one BAT0 entry whose type is
        // Battery and whose status is Discharging, which the check reads as running on battery.
        var powerSupplies = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(powerSupplies, "BAT0"));
        File.WriteAllText(Path.Combine(powerSupplies, "BAT0", "type"), "Battery\n");
        File.WriteAllText(Path.Combine(powerSupplies, "BAT0", "status"), "Discharging\n");
        SMNativeUtilities.PowerSupplyPath = powerSupplies;
        Assert.True(_systemUtility.IsOnBatteryPower());
        // Puts back the usual path and removes the directory, so later battery checks read the
        // normal location.
        SMNativeUtilities.PowerSupplyPath = "/sys/class/power_supply";
        Directory.Delete(powerSupplies, true);

        // With the product ON the check is true. Switching the same registered object to SNOOZED
        // makes it false, so the state is read at call time.
        var firewall = RegisterFirewall("Windows Defender Firewall", @"%windir%\system32\firewall.cpl", WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_ON);
        Assert.True(_systemUtility.IsFirewallEnabled());
        firewall.ProductState = WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_SNOOZED;
        Assert.False(_systemUtility.IsFirewallEnabled());

        // A missing default adapter gives false; an adapter that reports LE support gives true.
        BluetoothAdapter.Default = null;
        Assert.False(await _systemUtility.IsBluetoothLowEnergySupportedAsync());
        BluetoothAdapter.Default = new BluetoothAdapter { IsLowEnergySupported = true };
        Assert.True(await _systemUtility.IsBluetoothLowEnergySupportedAsync());
    }

    [Fact]
    public void FirewallReportAndBlockingFollowTheWindowsFirewallPolicy()
    {
        // Two products are ON and one is OFF. The report later lists only the two that are on, in
        // registration order.
        RegisterFirewall("Windows Defender Firewall", @"%windir%\system32\firewall.cpl", WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_ON);
        RegisterFirewall("Acme Firewall", @"%ProgramFiles%\Acme\acme.exe", WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_ON);
        RegisterFirewall("Old Firewall", @"%ProgramFiles%\Old\old.exe", WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_OFF);
        // The private and public profiles are current, so both the blocking check and the report
        // look at those two.
        var policy = new NetFwPolicy2 { CurrentProfileTypes = (int)(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE | NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC) };

        // Inbound is blocked by default and no rule allows this program yet.
        Assert.True(_systemUtility.IsWindowsFirewallBlockingApp());

        var rule = new NetFwRule
        {
            ApplicationName = Process.GetCurrentProcess().MainModule!.FileName.ToUpperInvariant(),
            Profiles = (int)(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE | NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC),
            Protocol = (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_ANY,
            Enabled = true,
        };
        policy.Rules.Add(rule);
        // A rule for any protocol allows TCP, as a TCP rule does.
        Assert.False(_systemUtility.IsWindowsFirewallBlockingApp());
        // Changing the same rule object to TCP keeps the program allowed, so rules are read from
        // the policy at each check.
        rule.Protocol = (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
        Assert.False(_systemUtility.IsWindowsFirewallBlockingApp());

        // The report has no error and names the two enabled providers. The other vendor's provider
        // has empty metadata. For the Windows firewall it lists each current profile with its
        // default inbound action and the rule found for this program.
        var report = _systemUtility.GetFirewallReport();
        Assert.Null(report.Error);
        Assert.Equal(new[] { "Windows Defender Firewall", "Acme Firewall" }, report.Providers.Select(m => m.Name));
        Assert.Empty(report.Providers[1].Metadata);
        var profiles = (List<Dictionary<string, object>>)report.Providers[0].Metadata["profiles"];
        Assert.Equal(new[] { "private", "public" }, profiles.Select(m => m["type"]));
        Assert.Equal("block", profiles[1]["defaultInboundAction"]);
        Assert.Equal("allow", ((Dictionary<string, object>)profiles[1]["rule"])["action"]);

        // Blocking all inbound traffic on only the public profile makes the check true again, even
        // though the allowing rule remains. The flag is cleared afterwards.
        policy.BlockAllInboundTraffic[NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC] = true;
        Assert.True(_systemUtility.IsWindowsFirewallBlockingApp());
        policy.BlockAllInboundTraffic[NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC] = false;
    }
}
