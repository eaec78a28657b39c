/*
 * Reads the mail accounts exposed by the Windows user-data APIs and yields one MailAccount per
 * mailbox, carrying its folder tree, default folder paths and messages. EnumerateItems drives the
 * walk in this order: store, accounts, mailboxes, then folders, conversion through the wrapper
 * interfaces, and default paths. Each WinRT async call is waited on through ExecuteSynchronously
 * with the caller's token. Folder lists are built eagerly per mailbox, while each folder's
 * messages are read lazily in batches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;

using Windows.ApplicationModel.Email;
using Windows.ApplicationModel.UserDataAccounts;

using SystemMigration.Analytics;
using SystemMigration.Data.Extensions;
using SystemMigration.Data.Models;
using SystemMigration.Data.Providers.Windows.Abstractions;
using SystemMigration.SharedResources;
using DrasaZa;
using Event = SystemMigration.Analytics.Event;

namespace SystemMigration.Data.Providers.Windows;

[SupportedOSPlatform("windows10.0.14393.0")]
public class WindowsMailAccountsDataProvider : IDataProvider<MailAccount>
{
    /// <summary>
    /// This client receives an error event for each message that fails conversion.
    /// </summary>
    private readonly IAnalyticsClient _analyticsClient;

    public string Source => "Mail";
    public string LocalizedSource => Strings.WINDOWS_MAIL;

    public WindowsMailAccountsDataProvider(IAnalyticsClient analyticsClient)
    {
        _analyticsClient = analyticsClient;
    }

    /// <summary>
    /// As an iterator, nothing runs, not even the store request, until enumeration starts. An
    /// account with two mailboxes yields two items.
    /// </summary>
    public IEnumerable<MailAccount> EnumerateItems(CancellationToken cancellationToken)
    {
        var store = UserDataAccountManager.RequestStoreAsync(UserDataAccountStoreAccessType.AllAccountsReadOnly).ExecuteSynchronously(cancellationToken);

        // A null store is treated as denied access: the method logs it and yields nothing instead
        // of throwing.
        if (store == null)
        {
            Logging.Log("User account store request was denied");
            yield break;
        }

        var accounts = store.FindAccountsAsync().ExecuteSynchronously(cancellationToken);

        foreach (var account in accounts)
        {
            var mailboxes = account.FindEmailMailboxesAsync().ExecuteSynchronously(cancellationToken);

            foreach (var mailbox in mailboxes)
            {
                var folders = GetFoldersInMailbox(mailbox, cancellationToken);

                var convertedAccount = MailAccountConverter.FromAccountAndMailbox(
                    account.ToInterface(),
                    mailbox.ToInterface()
                );

                SetDefaultFoldersForAccount(convertedAccount, mailbox, cancellationToken);

                convertedAccount.Folders = folders;

                yield return convertedAccount;
            }
        }
    }

    private List<MailFolder> GetFoldersInMailbox(EmailMailbox mailbox, CancellationToken cancellationToken)
    {
        // The root special folder itself is not added to the result, only its descendants are, and
        // top-level folders get their bare display name as the path.
        var mailboxFolder = mailbox.GetSpecialFolderAsync(EmailSpecialFolderKind.Root).ExecuteSynchronously(cancellationToken);

        var outFolders = new List<MailFolder>();
        AddChildFolders(mailboxFolder, outFolders, null, cancellationToken);
        return outFolders;
    }

    /// <summary>
    /// Walks the tree depth first: each folder is added before its own children, so a parent always
    /// comes before its descendants in outFolders.
    /// </summary>
    private void AddChildFolders(EmailFolder parentFolder, List<MailFolder> outFolders, string? currentPath, CancellationToken cancellationToken)
    {
        var childFolders = parentFolder.FindChildFoldersAsync().ExecuteSynchronously(cancellationToken);

        foreach (var childFolder in childFolders)
        {
            var counts = childFolder.GetMessageCountsAsync().ExecuteSynchronously(cancellationToken);

            // MessageCount comes from the store's total count, not from counting Messages.
            // Messages is a lazy sequence, so no message is read while the folder tree is built.
            outFolders.Add(new()
            {
                Path = AppendFolderNameToPath(childFolder, currentPath),
                MessageCount = (int)counts.Total,
                Messages = GetMessagesInFolder(childFolder, cancellationToken)
            });

            // The path is rebuilt here with the same result as the Path above. For example,
            // "Inbox" under "Archive" becomes "Archive\Inbox".
            AddChildFolders(childFolder, outFolders, AppendFolderNameToPath(childFolder, currentPath), cancellationToken);
        }
    }

    private IEnumerable<MailMessage> GetMessagesInFolder(EmailFolder folder, CancellationToken cancellationToken)
    {
        // Each call creates a fresh reader, so enumerating the same Messages sequence twice reads
        // the folder again from the start.
        var messageReader = folder.GetMessageReader();

        Logging.LogV($"Processing mail messages from {folder.DisplayName}");

        while (true)
        {
            var messageBatch = messageReader.ReadBatchAsync().ExecuteSynchronously(cancellationToken);

            // A batch that does not succeed ends this folder quietly, with no log or analytics
            // event, and keeps the messages already yielded.
            if (messageBatch.Status != EmailBatchStatus.Success)
            {
                break;
            }

            // An empty successful batch marks the end of the folder.
            if (messageBatch.Messages.Count == 0)
            {
                break;
            }

            foreach (var message in messageBatch.Messages)
            {
                MailMessage? convertedMessage = null;

                // The yield stays outside this block because C# forbids yield return inside a try
                // that has a catch. A failing message is logged, reported as a non-blocking error
                // and skipped.
                try
                {
                    convertedMessage = MailMessageConverter.FromEmailMessage(message.ToInterface());
                }
                catch (Exception e)
                {
                    Logging.Log($"Mail: Failed to convert email message. {e}");
                    _analyticsClient.SendEvent(Event.ForError(Analytics.ErrorSeverity.NonBlocking, e, "Mail: Failed to convert email message. " + e.Message));
                }

                if (convertedMessage != null)
                {
                    yield return convertedMessage;
                }
            }
        }
    }

    /// <summary>
    /// Looks up five special folders and stores each one's bare display name, with no parent
    /// prefix, as the account's default path. For example, an inbox named "Inbox" gives
    /// DefaultInboxPath "Inbox".
    /// </summary>
    private static void SetDefaultFoldersForAccount(MailAccount account, EmailMailbox mailbox, CancellationToken cancellationToken)
    {
        var inboxFolder = mailbox.GetSpecialFolderAsync(EmailSpecialFolderKind.Inbox).ExecuteSynchronously(cancellationToken);

        var draftsFolder = mailbox.GetSpecialFolderAsync(EmailSpecialFolderKind.Drafts).ExecuteSynchronously(cancellationToken);

        var outboxFolder = mailbox.GetSpecialFolderAsync(EmailSpecialFolderKind.Outbox).ExecuteSynchronously(cancellationToken);

        var sentFolder = mailbox.GetSpecialFolderAsync(EmailSpecialFolderKind.Sent).ExecuteSynchronously(cancellationToken);

        var deletedFolder = mailbox.GetSpecialFolderAsync(EmailSpecialFolderKind.DeletedItems).ExecuteSynchronously(cancellationToken);

        account.DefaultInboxPath = AppendFolderNameToPath(inboxFolder);
        account.DefaultDraftboxPath = AppendFolderNameToPath(draftsFolder);
        account.DefaultOutboxPath = AppendFolderNameToPath(outboxFolder);
        account.DefaultSentboxPath = AppendFolderNameToPath(sentFolder);
        account.DefaultTrashboxPath = AppendFolderNameToPath(deletedFolder);
    }

    /// <summary>
    /// A null path returns the bare display name. Otherwise the name is joined with "\", as in
    /// Outlook folder paths, and a backslash inside a name is not escaped.
    /// </summary>
    private static string AppendFolderNameToPath(EmailFolder folder, string? currentPath = null)
    {
        if (currentPath == null)
        {
            return folder.DisplayName;
        }

        return currentPath + "\\" + folder.DisplayName;
    }
}
