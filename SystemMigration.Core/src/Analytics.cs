using SystemMigration.Analytics;

namespace SystemMigration.Core;


/// <summary>
/// Holds the shared analytics client
/// </summary>
public static class Analytics
{
    /// <summary>
    /// Set once at startup; it stays null until then.
    /// </summary>
    public static IAnalyticsClient Client { get; set; }
}
