namespace SystemMigration.Services;

/// <summary>
/// A running application that must be quit before the migration: the name shown to the user and
/// the process to end.
/// </summary>
public class AppConflict
{
    public string DisplayName { get; init; }
    public string ProcessName { get; init; }
}
