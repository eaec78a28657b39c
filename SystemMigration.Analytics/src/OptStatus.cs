/*
 * Consent state, where NotChosen, OptIn and NotGranted alias the first three members.
 */
namespace SystemMigration.Analytics;

public enum OptStatus
{
    Unknown,
    OptedIn,
    OptedOut,
    NotChosen = Unknown,
    OptIn = OptedIn,
    NotGranted = OptedOut
}
