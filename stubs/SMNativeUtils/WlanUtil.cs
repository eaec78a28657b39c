// Stand-in for WlanUtil and IWlanNotificationListener of the native SMNativeUtils helper library
// (Native Wifi, wlanapi.dll): the WLAN interfaces, their saved profiles, the networks in range and
// the connections are in-memory state that a caller fills through WlanUtil.Interfaces.
using System.Xml.Linq;

namespace SMNativeUtils;

public interface IWlanNotificationListener
{
    void OnConnectionStatusChanged(Guid interfaceGuid, bool isConnected);
}

/// <summary>One WLAN adapter as the WLAN service sees it.</summary>
public class WlanInterface
{
    public Guid InterfaceGuid { get; init; } = Guid.NewGuid();
    public bool IsEnabled { get; set; } = true;
    public bool IsDot11AcSupported { get; set; }
    /// <summary>SSIDs of the networks this adapter can see.</summary>
    public HashSet<string> NetworksInRange { get; } = new();
    /// <summary>Saved profiles: profile name to profile XML.</summary>
    public Dictionary<string, string> Profiles { get; } = new();
    public string? ConnectedSsid { get; set; }
}

public partial class WlanUtil
{
    private static readonly object Lock = new();
    private static readonly List<WlanUtil> Registered = new();

    /// <summary>The machine's WLAN adapters.</summary>
    public static List<WlanInterface> Interfaces { get; } = new();

    private IWlanNotificationListener? _listener;

    /// <summary>Registers for (or, with null, unregisters from) connection notifications.</summary>
    public void SetNotificationListener(IWlanNotificationListener? listener)
    {
        lock (Lock)
        {
            _listener = listener;
            Registered.Remove(this);
            if (listener != null) Registered.Add(this);
        }
    }

    public List<string> GetSavedProfiles()
    {
        lock (Lock) return Interfaces.SelectMany(m => m.Profiles.Values).ToList();
    }

    public List<string> GetConnectedSsids()
    {
        lock (Lock) return Interfaces.Where(m => m.ConnectedSsid != null).Select(m => m.ConnectedSsid!).ToList();
    }

    public void DeleteProfile(Guid interfaceGuid, string profileName)
    {
        lock (Lock)
        {
            if (!Find(interfaceGuid).Profiles.Remove(profileName)) throw new KeyNotFoundException($"No profile '{profileName}'");
        }
    }

    /// <summary>Saves the profile (replacing one of the same name), then connects with it.</summary>
    public bool SetProfileAndConnect(Guid interfaceGuid, string profileXml, string profileName)
    {
        GetSsid(profileXml);
        lock (Lock) Find(interfaceGuid).Profiles[profileName] = profileXml;
        return ConnectToExistingProfile(interfaceGuid, profileName);
    }

    public void DisconnectFromNetwork(Guid interfaceGuid)
    {
        lock (Lock)
        {
            var wlanInterface = Find(interfaceGuid);
            if (wlanInterface.ConnectedSsid == null) return;
            wlanInterface.ConnectedSsid = null;
        }
        Notify(interfaceGuid, false);
    }

    /// <summary>False when the interface is off, the profile is unknown or its network is not in range.</summary>
    public bool ConnectToExistingProfile(Guid interfaceGuid, string profileName)
    {
        lock (Lock)
        {
            var wlanInterface = Find(interfaceGuid);
            if (!wlanInterface.IsEnabled || !wlanInterface.Profiles.TryGetValue(profileName, out var profileXml)) return false;

            var ssid = GetSsid(profileXml);
            if (!wlanInterface.NetworksInRange.Contains(ssid) || !AcceptsKey(ssid, profileXml)) return false;
            wlanInterface.ConnectedSsid = ssid;
        }
        Notify(interfaceGuid, true);
        return true;
    }

    public bool IsInterfaceEnabled(Guid interfaceGuid)
    {
        lock (Lock) return Find(interfaceGuid).IsEnabled;
    }

    public bool IsDot11AcOrBetterSupported(Guid interfaceGuid)
    {
        lock (Lock) return Find(interfaceGuid).IsDot11AcSupported;
    }

    public string? GetConnectedSsidForInterface(Guid interfaceGuid)
    {
        lock (Lock) return Find(interfaceGuid).ConnectedSsid;
    }

    private static WlanInterface Find(Guid interfaceGuid)
    {
        return Interfaces.FirstOrDefault(m => m.InterfaceGuid == interfaceGuid)
            ?? throw new ArgumentException($"No WLAN interface {interfaceGuid}");
    }

    /// <summary>The SSID of a WLANProfile XML (SSIDConfig/SSID/name); a malformed profile throws.</summary>
    private static string GetSsid(string profileXml)
    {
        var ssid = XDocument.Parse(profileXml).Descendants().FirstOrDefault(m => m.Name.LocalName == "SSID");
        return ssid?.Elements().FirstOrDefault(m => m.Name.LocalName == "name")?.Value
            ?? throw new FormatException("The profile names no SSID");
    }

    private static void Notify(Guid interfaceGuid, bool isConnected)
    {
        List<IWlanNotificationListener> listeners;
        lock (Lock) listeners = Registered.Select(m => m._listener!).ToList();

        foreach (var listener in listeners) listener.OnConnectionStatusChanged(interfaceGuid, isConnected);
    }
}
