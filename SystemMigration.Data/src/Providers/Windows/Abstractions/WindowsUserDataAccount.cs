/*
 * Wraps a UserDataAccount for IUserDataAccount at the 14393 minimum build. Both display names are
 * nullable, pass through unchanged and are read from the account on each access.
 */
using System.Runtime.Versioning;

using Windows.ApplicationModel.UserDataAccounts;

namespace SystemMigration.Data.Providers.Windows.Abstractions;

[SupportedOSPlatform("windows10.0.14393.0")]
internal class WindowsUserDataAccount : IUserDataAccount
{
    private readonly UserDataAccount _userDataAccount;

    public string? DisplayName => _userDataAccount.DisplayName;

    public string? UserDisplayName => _userDataAccount.UserDisplayName;

    public WindowsUserDataAccount(UserDataAccount userDataAccount)
    {
        _userDataAccount = userDataAccount;
    }
}
