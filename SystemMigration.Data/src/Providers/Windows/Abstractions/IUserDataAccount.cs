/*
 * Read-only view of an account's two names, either of which may be null.
 */
namespace SystemMigration.Data.Providers.Windows.Abstractions;

internal interface IUserDataAccount
{
    string? DisplayName { get; }
    string? UserDisplayName { get; }
}
