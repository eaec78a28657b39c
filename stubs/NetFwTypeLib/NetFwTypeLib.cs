// Stand-in for the NetFwTypeLib COM interop library (HNetCfg.FwPolicy2, the Windows Defender
// Firewall policy): the members the code calls. The machine's firewall policy is in-memory state,
// shared by every NetFwPolicy2, that a caller sets through the same members (the COM indexed
// properties are properties returning a per-profile indexer).
using System.Collections;

namespace NetFwTypeLib;

public enum NET_FW_PROFILE_TYPE2_
{
    NET_FW_PROFILE2_DOMAIN = 1,
    NET_FW_PROFILE2_PRIVATE = 2,
    NET_FW_PROFILE2_PUBLIC = 4,
}

public enum NET_FW_ACTION_
{
    NET_FW_ACTION_BLOCK = 0,
    NET_FW_ACTION_ALLOW = 1,
}

public enum NET_FW_IP_PROTOCOL_
{
    NET_FW_IP_PROTOCOL_TCP = 6,
    NET_FW_IP_PROTOCOL_ANY = 256,
}

public interface INetFwRule
{
    string ApplicationName { get; set; }
    int Profiles { get; set; }
    int Protocol { get; set; }
    bool Enabled { get; set; }
    NET_FW_ACTION_ Action { get; set; }
    string InterfaceTypes { get; set; }
}

/// <summary>A new rule (HNetCfg.FWRule), with the defaults of a new rule.</summary>
public class NetFwRule : INetFwRule
{
    public string ApplicationName { get; set; }
    public int Profiles { get; set; } = int.MaxValue;
    public int Protocol { get; set; } = 256;
    public bool Enabled { get; set; }
    public NET_FW_ACTION_ Action { get; set; } = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
    public string InterfaceTypes { get; set; } = "All";
}

public interface INetFwRules : IEnumerable
{
    int Count { get; }
    void Add(INetFwRule rule);
}

/// <summary>A per-profile setting, read and written as policy.Setting[profile].</summary>
public class NetFwProfileSetting<T>
{
    private readonly Dictionary<NET_FW_PROFILE_TYPE2_, T> _values;

    internal NetFwProfileSetting(T value)
    {
        _values = Enum.GetValues<NET_FW_PROFILE_TYPE2_>().ToDictionary(m => m, _ => value);
    }

    public T this[NET_FW_PROFILE_TYPE2_ profile]
    {
        get { lock (_values) return _values[profile]; }
        set { lock (_values) _values[profile] = value; }
    }
}

public interface INetFwPolicy2
{
    int CurrentProfileTypes { get; }
    INetFwRules Rules { get; }
    NetFwProfileSetting<bool> BlockAllInboundTraffic { get; }
    NetFwProfileSetting<NET_FW_ACTION_> DefaultInboundAction { get; }
    NetFwProfileSetting<NET_FW_ACTION_> DefaultOutboundAction { get; }
    NetFwProfileSetting<bool> UnicastResponsesToMulticastBroadcastDisabled { get; }
    NetFwProfileSetting<bool> NotificationsDisabled { get; }
}

/// <summary>HNetCfg.FwPolicy2; starts with the settings of a new Windows installation on a public network.</summary>
public class NetFwPolicy2 : INetFwPolicy2
{
    private static readonly NetFwRules SharedRules = new();
    private static readonly NetFwProfileSetting<bool> SharedBlockAllInboundTraffic = new(false);
    private static readonly NetFwProfileSetting<NET_FW_ACTION_> SharedDefaultInboundAction = new(NET_FW_ACTION_.NET_FW_ACTION_BLOCK);
    private static readonly NetFwProfileSetting<NET_FW_ACTION_> SharedDefaultOutboundAction = new(NET_FW_ACTION_.NET_FW_ACTION_ALLOW);
    private static readonly NetFwProfileSetting<bool> SharedUnicastResponsesDisabled = new(false);
    private static readonly NetFwProfileSetting<bool> SharedNotificationsDisabled = new(false);
    private static int _currentProfileTypes = (int)NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC;

    /// <summary>The profiles of the networks the machine is on (a bitmask); set by the network's category.</summary>
    public int CurrentProfileTypes
    {
        get => _currentProfileTypes;
        set => _currentProfileTypes = value;
    }

    public INetFwRules Rules => SharedRules;
    public NetFwProfileSetting<bool> BlockAllInboundTraffic => SharedBlockAllInboundTraffic;
    public NetFwProfileSetting<NET_FW_ACTION_> DefaultInboundAction => SharedDefaultInboundAction;
    public NetFwProfileSetting<NET_FW_ACTION_> DefaultOutboundAction => SharedDefaultOutboundAction;
    public NetFwProfileSetting<bool> UnicastResponsesToMulticastBroadcastDisabled => SharedUnicastResponsesDisabled;
    public NetFwProfileSetting<bool> NotificationsDisabled => SharedNotificationsDisabled;

    private class NetFwRules : INetFwRules
    {
        private readonly List<INetFwRule> _rules = new();

        public int Count
        {
            get { lock (_rules) return _rules.Count; }
        }

        public void Add(INetFwRule rule)
        {
            lock (_rules) _rules.Add(rule);
        }

        public IEnumerator GetEnumerator()
        {
            lock (_rules) return _rules.ToList().GetEnumerator();
        }
    }
}
