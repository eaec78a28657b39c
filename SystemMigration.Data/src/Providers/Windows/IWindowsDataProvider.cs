/*
 * Contract for reading contacts, calendars and mail accounts from Windows, like the Outlook
 * provider but without per-account mail folders or disposal.
 */
using SystemMigration.Data.Models;
using System.Collections.Generic;
using System.Threading;

namespace SystemMigration.Data.Providers.Windows
{
    /// <summary>
    /// Interface to obtain data from Windows.
    /// </summary>
    public interface IWindowsDataProvider
    {
        IEnumerable<Contact> GetContacts(CancellationToken cancellationToken);
        IEnumerable<Calendar> GetCalendars(CancellationToken cancellationToken);
        IEnumerable<MailAccount> GetMailAccounts(CancellationToken cancellationToken);
    }
}
