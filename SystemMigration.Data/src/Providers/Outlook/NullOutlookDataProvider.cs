/*
 * Answers every Outlook query with an empty sequence, whatever token or account is passed, and its
 * Dispose does nothing, so callers can enumerate and dispose it the same way as a working
 * provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SystemMigration.Data.Models;

namespace SystemMigration.Data.Providers.Outlook
{
    internal class NullOutlookDataProvider : IOutlookDataProvider, IDisposable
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

        public IEnumerable<MailFolder> GetMailForAccount(MailAccount account, System.Threading.CancellationToken cancellationToken)
        {
            return Enumerable.Empty<MailFolder>();
        }

        #region IDisposable

        /// <summary>
        /// Nothing is held, so there is nothing to release; callers can still dispose it like any
        /// other IDisposable provider.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion
    }
}
