/*
 * Contract for reading contacts, calendars, mail accounts and the mail folders of one account from
 * Outlook, with every call taking a cancellation token; implementers are disposable.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SystemMigration.Data.Models;

namespace SystemMigration.Data.Providers.Outlook
{
    public interface IOutlookDataProvider : IDisposable
    {
        IEnumerable<Contact> GetContacts(CancellationToken cancellationToken);
        IEnumerable<Calendar> GetCalendars(CancellationToken cancellationToken);
        IEnumerable<MailAccount> GetMailAccounts(CancellationToken cancellationToken);
        IEnumerable<MailFolder> GetMailForAccount(MailAccount account, CancellationToken cancellationToken);
    }
}
