using Microsoft.Office.Interop.Outlook;

namespace SystemMigration.Data.Providers.Outlook
{
    /// <summary>
    /// A running Outlook, shared by the Outlook providers; disposing it quits Outlook.
    /// </summary>
    public interface IOutlookApplication : IDisposable
    {
        /// <summary>
        /// Runs an Outlook call, giving defaultValue instead when Outlook cannot be used.
        /// </summary>
        T TryDataOperation<T>(Func<T> func, T defaultValue);
        IEnumerable<Account> EnumerateAccounts(CancellationToken cancellationToken);
        /// <summary>
        /// A null account means every account.
        /// </summary>
        IEnumerable<MAPIFolder> EnumerateFoldersOfType(Account account, OlItemType type, CancellationToken cancellationToken);
        IEnumerable<T> EnumerateItemsInFolder<T>(MAPIFolder folder, CancellationToken cancellationToken) where T : class;
    }
}
