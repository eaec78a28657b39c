/*
 * Exposes Outlook mail accounts as MailAccount models, each with its mail folders and their
 * messages. Every mapped account is converted, but only POP3 accounts get folders; others get an
 * empty folder list. The folder list is built eagerly for each account, while each folder's
 * messages stay lazy and are converted when enumerated. A failure converting an account or listing
 * its folders drops that whole account, while a failing message drops only itself.
 */
using Microsoft.Office.Interop.Outlook;
using SystemMigration.Analytics;
using SystemMigration.Data.Models;
using SystemMigration.SharedResources;
using DrasaZa;
using Event = SystemMigration.Analytics.Event;
using Exception = System.Exception;

namespace SystemMigration.Data.Providers.Outlook
{
    public class OutlookMailAccountsDataProvider : IDataProvider<MailAccount>
    {
        private readonly IOutlookApplication _outlookApplication;
        private readonly IAnalyticsClient _analyticsClient;

        public string Source => "Outlook";
        public string LocalizedSource => Strings.OUTLOOK;

        public OutlookMailAccountsDataProvider(IOutlookApplication outlookApplication, IAnalyticsClient analyticsClient)
        {
            _outlookApplication = outlookApplication;
            _analyticsClient = analyticsClient;
        }

        public IEnumerable<MailAccount> EnumerateItems(CancellationToken cancellationToken)
            => _outlookApplication.TryDataOperation(() => GetMailAccounts(cancellationToken), Enumerable.Empty<MailAccount>());

        private IEnumerable<MailAccount> GetMailAccounts(CancellationToken cancellationToken)
        {
            foreach (var account in _outlookApplication.EnumerateAccounts(cancellationToken))
            {
                MailAccount? mailAccount = null;
                try
                {
                    mailAccount = MailAccountConverter.FromAccount(account);
                    // ToList reads the folder list inside the try, so a folder error is caught
                    // here and the account is not yielded.
                    mailAccount.Folders = GetMailForAccount(account, cancellationToken).ToList();
                }
                catch (Exception e)
                {
                    Logging.Log($"Outlook: Failed to convert mail account. {e}");
                    _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, e, "Outlook: Failed to convert mail account"));
                }
                if (mailAccount != null)
                {
                    yield return mailAccount;
                }
            }
        }

        private IEnumerable<Models.MailFolder> GetMailForAccount(Account account, CancellationToken cancellationToken)
        {
            if (account.AccountType != OlAccountType.olPop3)
            {
                yield break;
            }

            // Only this account's folders are listed and empty ones are skipped; MessageCount is
            // Items.Count, so it also counts items that are not mail items or that fail to
            // convert.
            foreach (var folder in _outlookApplication.EnumerateFoldersOfType(account, OlItemType.olMailItem, cancellationToken))
            {
                if (folder.Items.Count == 0) continue;
                yield return new Models.MailFolder
                {
                    Path = MailAccountConverter.FixFolderPath(account, folder.FolderPath),
                    MessageCount = folder.Items.Count,
                    Messages = GetMailMessagesInFolder(folder, cancellationToken)
                };
            }
        }

        private IEnumerable<MailMessage> GetMailMessagesInFolder(MAPIFolder folder, CancellationToken cancellationToken)
        {
            // Only MailItem objects are yielded, so other items in a mail folder are skipped
            // before conversion.
            foreach (var item in _outlookApplication.EnumerateItemsInFolder<MailItem>(folder, cancellationToken))
            {
                MailMessage? mailMessage = null;
                try
                {
                    mailMessage = MailMessageConverter.FromMailItem(item);
                }
                catch (Exception e)
                {
                    Logging.Log($"Outlook: Failed to convert mail message. {e}");
                    _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, e, "Outlook: Failed to convert mail message"));
                }
                if (mailMessage != null)
                {
                    yield return mailMessage;
                }
            }
        }
    }
}
