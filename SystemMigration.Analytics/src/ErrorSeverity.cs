/*
 * Severity levels for errors, where NonFatal and NonBlocking are aliases of Nonfatal and share its
 * value 0.
 */
namespace SystemMigration.Analytics;

public enum ErrorSeverity
{
    Nonfatal = 0,
    Fatal = 1,
    Crash = 2,
    NonFatal = Nonfatal,
    NonBlocking = Nonfatal,
    Warning = 3,
    Error = 4,
    Low = 5,
    Info = 6,
    Normal = 7,
    Developer = 8,
    Unknown = 9
}
