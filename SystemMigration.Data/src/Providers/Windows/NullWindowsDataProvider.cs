/*
 * Returns empty contact, calendar and mail-account sequences for every call and ignores the token;
 * the Windows factory returns it when the OS major version is below 10.
 */
using System.Collections.Generic;
using System.Linq;
using SystemMigration.Data.Models;

namespace SystemMigration.Data.Providers.Windows
{
    internal class NullWindowsDataProvider : IWindowsDataProvider
    {
        public IEnumerable<Contact> GetContacts(System.Threading.CancellationToken cancellationToken)
        {
            return Enumerable.Empty<Contact>();
        }

        public IEnumerable<Calendar> GetCalendars(System.Threading.CancellationToken cancellationToken)
        {
            return Enumerable.Empty<Calendar>();
        }

        public IEnumerable<MailAccount> GetMailAccounts(System.Threading.CancellationToken cancellationToken)
        {
            return Enumerable.Empty<MailAccount>();
        }
    }
}
