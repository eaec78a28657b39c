// Stands in for the WinRT Windows.Devices.WiFi.WiFiAdapter: the adapters are the WLAN interfaces of
// the WLAN stand-in (SMNativeUtils WlanUtil.Interfaces), the same radios seen through the other API;
// access is granted as the user's setting AccessStatus says.
using SMNativeUtils;
using Windows.Foundation;
using Windows.Networking.Connectivity;

namespace Windows.Devices.WiFi;

public enum WiFiAccessStatus
{
    Unspecified,
    Allowed,
    DeniedByUser,
    DeniedBySystem
}

public sealed class WiFiAdapter
{
    private WiFiAdapter(Guid interfaceGuid) => NetworkAdapter = new NetworkAdapter(interfaceGuid);

    public static WiFiAccessStatus AccessStatus { get; set; } = WiFiAccessStatus.Allowed;

    public NetworkAdapter NetworkAdapter { get; }

    public static IAsyncOperation<WiFiAccessStatus> RequestAccessAsync() => AsyncInfo.Run(() => AccessStatus);

    public static IAsyncOperation<IReadOnlyList<WiFiAdapter>> FindAllAdaptersAsync()
        => AsyncInfo.Run<IReadOnlyList<WiFiAdapter>>(() => WlanUtil.Interfaces.ToList().Select(m => new WiFiAdapter(m.InterfaceGuid)).ToList());
}
