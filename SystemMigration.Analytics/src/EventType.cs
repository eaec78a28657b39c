/*
 * Holds the names of analytics event types as string constants, so every caller uses one spelling
 * for each kind of event.
 */
namespace SystemMigration.Analytics;

/// <summary>
/// Because these are const, each value is copied into calling code when it is compiled, so changing
/// a string here only reaches assemblies that are rebuilt.
/// </summary>
public static class EventType
{
    public const string SessionStarted = "sessionStarted";
    public const string PaneSeen = "paneSeen";
    public const string SystemMetrics = "systemMetrics";
    public const string ComponentMetrics = "componentMetrics";
    public const string AccessPointMetrics = "accessPointMetrics";
    public const string AccessPointConnected = "accessPointConnected";
    public const string BenchmarkSpeed = "benchmarkSpeed";
    public const string TargetMacOsVersion = "targetMacOsVersion";
    public const string CloudProviders = "cloudProviders";
    public const string OutlookVersion = "outlookVersion";
    public const string Cancellation = "cancellation";
    public const string ClientConnected = "clientConnected";
    public const string Error = "error";
    public const string FinalState = "finalState";
    public const string PairingMetrics = "pairingMetrics";
    public const string NetworkType = "networkType";
}
