/*
 * Final outcome states, where NeverConnected, BeforeMigrationStarted and FinishedWithErrors alias
 * NotConnected, NotStarted and FinishedWithError.
 */
namespace SystemMigration.Analytics;

public enum FinalState
{
    Launched,
    NotConnected,
    NotStarted,
    Cancelled,
    Finished,
    FinishedWithError,
    Failed,
    FinishedWithWarnings,
    NeverConnected = NotConnected,
    BeforeMigrationStarted = NotStarted,
    FinishedWithErrors = FinishedWithError
}
