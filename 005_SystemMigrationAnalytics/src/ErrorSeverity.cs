namespace SystemMigration.Analytics;

/// <summary>
/// Numeric values are explicit, so they stay fixed if members are reordered.
/// </summary>
public enum ErrorSeverity
{
    Nonfatal = 0,
    Fatal = 1,
    Crash = 2
}
