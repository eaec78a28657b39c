// Stands in for WinRT Windows.Networking.Connectivity (network adapters, connection profiles and their
// connectivity): a WLAN profile for each interface of the WLAN stand-in (SMNativeUtils WlanUtil) that is
// connected, and a wired one for each of this machine's other network interfaces that is up.
using System.Net.NetworkInformation;
using SMNativeUtils;

namespace Windows.Networking.Connectivity;

public enum NetworkConnectivityLevel
{
    None,
    LocalAccess,
    ConstrainedInternetAccess,
    InternetAccess
}

public sealed class NetworkAdapter
{
    internal NetworkAdapter(Guid networkAdapterId) => NetworkAdapterId = networkAdapterId;

    public Guid NetworkAdapterId { get; }
}

public sealed class ConnectionProfile
{
    private readonly NetworkConnectivityLevel _level;

    private ConnectionProfile(bool isWlan, NetworkConnectivityLevel level)
    {
        IsWlanConnectionProfile = isWlan;
        _level = level;
    }

    public bool IsWlanConnectionProfile { get; }

    public NetworkConnectivityLevel GetNetworkConnectivityLevel() => _level;

    internal static IEnumerable<ConnectionProfile> Wired()
        => NetworkInterface.GetAllNetworkInterfaces()
            .Where(m => m.OperationalStatus == OperationalStatus.Up && m.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Wireless80211))
            .Select(m => new ConnectionProfile(false, m.GetIPProperties().UnicastAddresses.Count > 0 ? NetworkConnectivityLevel.LocalAccess : NetworkConnectivityLevel.None));

    internal static IEnumerable<ConnectionProfile> Wlan()
        => WlanUtil.Interfaces.ToList().Where(m => m.ConnectedSsid != null).Select(_ => new ConnectionProfile(true, NetworkConnectivityLevel.LocalAccess));
}

public static class NetworkInformation
{
    public static IReadOnlyList<ConnectionProfile> GetConnectionProfiles() => ConnectionProfile.Wlan().Concat(ConnectionProfile.Wired()).ToList();
}
