// Stand-in for the mDNSResponder daemon (the Bonjour service) that DNS-SD registrations go to: it
// keeps the registered services in memory while it runs, and a browser on this machine (the Mac
// stand-in) reads them from here instead of from multicast DNS.
namespace SMBonjour;

/// <summary>A registered service as a browser resolves it.</summary>
public record DnsSdService(string Name, string RegType, string Domain, int Port, byte[] TxtRecord);

public static class MDNSResponder
{
    private static readonly object Lock = new();
    private static readonly Dictionary<int, DnsSdService> Services = new();
    private static int _lastReference;

    public static bool IsRunning { get; private set; }

    public static void Start()
    {
        lock (Lock)
            IsRunning = true;
    }

    /// <summary>Stopping the daemon drops every registration.</summary>
    public static void Stop()
    {
        lock (Lock)
        {
            IsRunning = false;
            Services.Clear();
        }
    }

    /// <summary>The services registered under the type, e.g. "_almigration._tcp".</summary>
    public static List<DnsSdService> Browse(string regType)
    {
        lock (Lock)
            return Services.Values.Where(s => s.RegType.TrimEnd('.') == regType.TrimEnd('.')).ToList();
    }

    /// <summary>Returns the new registration's reference, or 0 while the daemon is not running.</summary>
    internal static int Register(DnsSdService service)
    {
        lock (Lock)
        {
            if (!IsRunning)
                return 0;
            Services[++_lastReference] = service;
            return _lastReference;
        }
    }

    internal static bool UpdateTxtRecord(int reference, byte[] txtRecord)
    {
        lock (Lock)
        {
            if (!Services.TryGetValue(reference, out DnsSdService service))
                return false;
            Services[reference] = service with { TxtRecord = txtRecord };
            return true;
        }
    }

    internal static void Unregister(int reference)
    {
        lock (Lock)
            Services.Remove(reference);
    }
}
