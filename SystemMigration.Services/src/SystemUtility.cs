using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using Microsoft.Extensions.DependencyInjection;
using NetFwTypeLib;
using SMNativeUtils;
using DrasaZa;
using SystemMigration.Analytics;
using wscAPILib;

namespace SystemMigration.Services;

[Service(ServiceLifetime.Transient)]
public class SystemUtility : ISystemUtility
{
    private readonly IAnalyticsClient _analyticsClient;

    public SystemUtility(IAnalyticsClient analyticsClient)
    {
        _analyticsClient = analyticsClient;
    }

    public bool IsOnBatteryPower()
    {
        return SMNativeUtilities.IsOnBatteryPower();
    }

    public bool IsAutoUpdateEnabled()
    {
        return SMNativeUtilities.WindowsUpdatesWillInstallAutomatically();
    }

    /// <summary>
    ///     Reports <c>true</c> if there is a local firewall enabled for at least one
    ///     profile (Domain, Public, and/or Private).
    /// </summary>
    /// <remarks>
    ///     Microsoft Defender Firewall is known to be installed by default on Windows 7/8/8.1/10/11.
    ///     However, some 3P anti-malware solutions may also provide firewall functionality.
    /// </remarks>
    public bool IsFirewallEnabled()
    {
        // WSC reports the combined firewall health across all registered providers. Anything other
        // than GOOD, including a poor or snoozed state, counts as disabled.
        WscApi.WSC_SECURITY_PROVIDER_HEALTH health = default;
        var result = OperatingSystem.IsWindows() ? WscApi.WscGetSecurityProviderHealth((uint)WscApi.WSC_SECURITY_PROVIDER.WSC_SECURITY_PROVIDER_FIREWALL,
            out health) : Wscapi.WscGetSecurityProviderHealth((uint)WscApi.WSC_SECURITY_PROVIDER.WSC_SECURITY_PROVIDER_FIREWALL, out health);

        if (result == HResult.S_OK)
        {
            return health == WscApi.WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_GOOD;
        }

        // A result of 1 is logged as the WSC service not running. Any failure returns false, so
        // callers cannot tell "off" apart from "unknown".
        var reason = result == HResult.S_FALSE ? "WSC service is not running" : $"result={result}";
        Logging.Log($"Failed to get firewall status: {reason}");
        _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, $"Failed to get firewall status: {reason}"));

        return false;
    }

    /// <summary>
    ///     Generates a firewall report containing information about all enabled firewall "providers".
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         Any firewall provider registered with WSC will be identified in the report, including
    ///         Windows Defender Firewall.
    ///     </para>
    ///     <para>
    ///         Firewall rules are only relevant for Windows Defender Firewall because it's the only registered
    ///         provider that has the necessary public APIs.
    ///     </para>
    /// </remarks>
    public FirewallReport GetFirewallReport()
    {
        // 6.2.9200 is Windows 8. Older systems get only a single placeholder provider, because
        // per-product enumeration is used only from that version on.
        return !OperatingSystem.IsWindows() || OperatingSystem.IsWindowsVersionAtLeast(6, 2, 9200) ? GetFirewallReportForWindows8Plus() : GetFirewallReportForWindows7();
    }

    public bool IsWindowsFirewallBlockingApp()
    {
        // On older systems the answer is always false, because the check depends on the Windows 8+
        // product enumeration.
        if (OperatingSystem.IsWindows() && !OperatingSystem.IsWindowsVersionAtLeast(6, 2, 9200)) return false;

        // By default, when the current profile for the Windows Defender Firewall is turned on and
        // it blocks all incoming network connections, those connections are blocked even if there
        // is a rule that is configured to allow a program or port.

        try
        {
            // Checks run in a fixed order. A profile that blocks all inbound traffic overrides
            // every rule. A default block is lifted only by an enabled non-block rule. Under a
            // default allow, only an enabled block rule blocks. Any exception is reported and
            // yields false.
            foreach (var product in GetEnabledFirewallProducts())
            {
                // Ignore third-party firewalls
                if (!IsWindowsFirewall(product)) continue;

                // The policy is created per Windows Firewall product, and its profiles are
                // re-enumerated each time.
                var policy = GetFirewallPolicy();

                foreach (var (profileType, profileName) in EnumerateCurrentProfiles(policy))
                {
                    if (policy.BlockAllInboundTraffic[profileType]) return true;

                    var rule = GetFirewallRule(policy, profileType);

                    if (policy.DefaultInboundAction[profileType] == NET_FW_ACTION_.NET_FW_ACTION_BLOCK)
                    {
                        // By default blocked but there's an allowed rule
                        // for the current application.

                        if (rule is { Enabled: true, Action: not NET_FW_ACTION_.NET_FW_ACTION_BLOCK }) continue;

                        return true;
                    }

                    // Indicates whether there's a block rule for the current application
                    if (rule is { Enabled: true, Action: NET_FW_ACTION_.NET_FW_ACTION_BLOCK }) return true;
                }
            }
        }
        catch (Exception e)
        {
            _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, e));
        }

        return false;
    }

    public async Task<bool> IsBluetoothLowEnergySupportedAsync()
    {
        try
        {
            return (await GetDefaultBluetoothAdapterAsync()).IsLowEnergySupported;
        }
        catch (Exception e)
        {
            Logging.Log($"Failed to determine if Bluetooth LE is supported: {e.Message} (0x{e.HResult:X8})");
            return false;
        }
    }

    private static async Task<Windows.Devices.Bluetooth.BluetoothAdapter> GetDefaultBluetoothAdapterAsync()
    {
        return await Windows.Devices.Bluetooth.BluetoothAdapter.GetDefaultAsync()
            ?? throw new Exception("No Bluetooth adapter found");
    }

    /// <summary>
    /// The name is a fixed placeholder, since no product details are read on this path.
    /// </summary>
    private FirewallReport GetFirewallReportForWindows7()
    {
        var report = new FirewallReport();

        if (IsFirewallEnabled())
        {
            report.Providers.Add(new ()
            {
                Name = "Unknown (Windows 7)",
            });
        }

        return report;
    }

    private FirewallReport GetFirewallReportForWindows8Plus()
    {
        var report = new FirewallReport();

        // On an exception, the providers already added stay in the report alongside Error, so the
        // report can be partial.
        try
        {
            foreach (var product in GetEnabledFirewallProducts())
            {
                var provider = new FirewallProvider()
                {
                    Name = product.ProductName,
                };

                if (IsWindowsFirewall(product))
                {
                    provider.Metadata["profiles"] = GetFirewallProfileMetadata();
                }

                report.Providers.Add(provider);
            }
        }
        catch (Exception e)
        {
            Logging.Log($"Failed to generate firewall report: {e}");
            _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, e));
            report.Error = $"{e.GetType()}: {e.Message}";
        }

        return report;
    }

    /// <summary>
    ///     Finds a firewall rule for the current application's process path, granted that:
    ///     <ol>
    ///         <li>TCP is allowed; and</li>
    ///         <li>the active profile is in the <see cref="INetFwRule.Profiles" /> bitmask.</li>
    ///     </ol>
    /// </summary>
    private static INetFwRule? GetFirewallRule(INetFwPolicy2 policy, NET_FW_PROFILE_TYPE2_ profile)
    {
        // Only the first matching rule is considered, in the policy's enumeration order, even if a
        // later rule conflicts with it.
        using var process = Process.GetCurrentProcess();
        var appFileName = process.MainModule.FileName;

        // The profile check requires every bit of the requested profile to be present in
        // rule.Profiles. The protocol is a protocol number: TCP, or any protocol.
        return EnumerateFirewallRules(policy)
            .Where(rule => rule.ApplicationName != null) // keep only rules that specify an app (not a port/type)
            .FirstOrDefault(rule =>
                rule.ApplicationName.Equals(appFileName, StringComparison.OrdinalIgnoreCase) && // path must match
                (rule.Profiles & (int)profile) == (int)profile &&                                // profile must match (bitmask)
                (rule.Protocol == (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP || rule.Protocol == (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_ANY)); // protocol must match
    }

    /// <summary>
    /// Produces one entry per currently active profile. "rule" is null when no rule for this
    /// application matches that profile.
    /// </summary>
    private static List<Dictionary<string, object>> GetFirewallProfileMetadata()
    {
        var profiles = new List<Dictionary<string, object>>();

        var policy = GetFirewallPolicy();
        foreach (var (profileType, profileName) in EnumerateCurrentProfiles(policy))
        {
            var rule = GetFirewallRuleMetadata(policy, profileType);

            profiles.Add(new ()
            {
                ["type"] = profileName,

                ["rule"] = rule,

                ["blockAllInbound"] = policy.BlockAllInboundTraffic[profileType],

                ["defaultInboundAction"] = FirewallActionToString(policy.DefaultInboundAction[profileType]),

                ["defaultOutboundAction"] = FirewallActionToString(policy.DefaultOutboundAction[profileType]),

                ["unicastResponsesToMulticastBroadcastDisabled"] = policy.UnicastResponsesToMulticastBroadcastDisabled[profileType],

                ["notificationsDisabled"] = policy.NotificationsDisabled[profileType],
            });
        }

        return profiles;
    }

    private static Dictionary<string, object>? GetFirewallRuleMetadata(INetFwPolicy2 policy, NET_FW_PROFILE_TYPE2_ profile)
    {
        var rule = GetFirewallRule(policy, profile);
        if (rule == null) return null;

        return new ()
        {
            ["enabled"] = rule.Enabled,
            ["action"] = FirewallActionToString(rule.Action),
            ["interfaceTypes"] = rule.InterfaceTypes,
        };
    }

    /// <summary>
    /// Every action other than block, including any value outside allow and block, is reported as
    /// "allow".
    /// </summary>
    private static string FirewallActionToString(NET_FW_ACTION_ action)
    {
        return action == NET_FW_ACTION_.NET_FW_ACTION_BLOCK
            ? "block"
            : "allow";
    }

    /// <summary>
    ///     Enumerates active firewall profiles, as per: https://docs.microsoft.com/en-ca/windows/win32/api/netfw/ne-netfw-net_fw_profile_type
    /// </summary>
    private static IEnumerable<(NET_FW_PROFILE_TYPE2_ type, string name)> EnumerateCurrentProfiles(INetFwPolicy2 policy)
    {
        // More than one profile can be active at once, for example domain and private on different
        // adapters, so each one is tested separately.
        var profiles = new Dictionary<NET_FW_PROFILE_TYPE2_, string>()
        {
            [NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_DOMAIN] = "domain",
            [NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE] = "private",
            [NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC] = "public",
        };

        foreach (var (type, name) in profiles)
        {
            if ((policy.CurrentProfileTypes & (int)type) == (int)type)
            {
                yield return (type, name);
            }
        }
    }

    /// <summary>
    /// Lazy iterator: WSC is queried only when the sequence is enumerated, so exceptions surface
    /// inside the caller's foreach and try block.
    /// </summary>
    private static IEnumerable<IWscProduct> GetEnabledFirewallProducts()
    {
        var products = new WSCProductList();

        products.Initialize((int)WSC_SECURITY_PROVIDER.WSC_SECURITY_PROVIDER_FIREWALL);
        for (uint i = 0; i < products.Count; i++)
        {
            var product = products[i];
            if (product.ProductState == WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_ON)
            {
                yield return product;
            }
        }
    }

    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "verified in callers")]
    private static INetFwPolicy2 GetFirewallPolicy()
    {
        var type = OperatingSystem.IsWindows() ? Type.GetTypeFromProgID("HNetCfg.FwPolicy2") : typeof(NetFwPolicy2);
        if (type == null) throw new Exception("Unable to find type for INetFwPolicy2");
        if (Activator.CreateInstance(type) is not INetFwPolicy2 policy) throw new Exception("Unable to create instance of INetFwPolicy2");

        return policy;
    }

    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "verified in callers")]
    private static IEnumerable<INetFwRule> EnumerateFirewallRules(INetFwPolicy2 policy)
    {
        foreach (INetFwRule rule in policy.Rules)
        {
            yield return rule;
        }
    }

    /// <summary>
    /// Treats a product as Windows Firewall when its remediation path is under %windir%. A null
    /// path counts as third-party.
    /// </summary>
    private static bool IsWindowsFirewall(IWscProduct product)
    {
        return product.RemediationPath?.StartsWith("%windir%", StringComparison.InvariantCultureIgnoreCase) ?? false;
    }
}
