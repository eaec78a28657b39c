// Stand-in (continued) for the radio side of the WLAN service: a WPA2-personal network, such as a peer's
// hotspot, comes into range of every interface with its passphrase, and goes out of range again. A
// profile whose key differs from the network's passphrase does not connect.
using System.Xml.Linq;

namespace SMNativeUtils;

public partial class WlanUtil
{
    private static readonly Dictionary<string, string> Passphrases = new();

    public static void RaiseNetwork(string ssid, string passphrase)
    {
        lock (Lock)
        {
            Passphrases[ssid] = passphrase;
            foreach (var wlanInterface in Interfaces) wlanInterface.NetworksInRange.Add(ssid);
        }
    }

    /// <summary>The network leaves range; interfaces connected to it are disconnected.</summary>
    public static void LowerNetwork(string ssid)
    {
        List<Guid> disconnected;
        lock (Lock)
        {
            Passphrases.Remove(ssid);
            foreach (var wlanInterface in Interfaces) wlanInterface.NetworksInRange.Remove(ssid);
            disconnected = Interfaces.Where(m => m.ConnectedSsid == ssid).Select(m => m.InterfaceGuid).ToList();
        }
        disconnected.ForEach(DisconnectFromNetworkOf);
    }

    private static void DisconnectFromNetworkOf(Guid interfaceGuid) => new WlanUtil().DisconnectFromNetwork(interfaceGuid);

    private static bool AcceptsKey(string ssid, string profileXml)
    {
        var keyMaterial = XDocument.Parse(profileXml).Descendants().FirstOrDefault(m => m.Name.LocalName == "keyMaterial")?.Value;
        return !Passphrases.TryGetValue(ssid, out var passphrase) || keyMaterial == passphrase;
    }
}
