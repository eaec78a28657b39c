/*
 * Reads contacts, calendars and mail from the Windows user-data stores by requesting read-only
 * access to each store and running each asynchronous Windows call synchronously with the caller's
 * token. The public methods are lazy iterators, so no store is requested until enumeration starts.
 * Progress goes through the shared service: SetCurrentComponent announces a component with its
 * item total, and IncrementProgress advances it once per contact, appointment or message. Mail
 * folders are gathered recursively into a flat list, and each entry carries a deferred enumerator,
 * so messages are read and counted only when that enumerator is called and walked.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DrasaZa;
using SystemMigration.Data.Extensions;
using SystemMigration.Data.Models;
using SystemMigration.Data.Resources;
using SystemMigration.Services;

namespace SystemMigration.Data.Providers.Windows
{
    internal class WindowsDataProvider : IWindowsDataProvider
    {
        /// <summary>
        /// Shared by all readers; receives each component's total and one increment per item as
        /// enumeration proceeds.
        /// </summary>
        private readonly IProfilingProgressService _progressService;

        public WindowsDataProvider(IProfilingProgressService progressService)
        {
            _progressService = progressService;
        }

        /// <summary>
        /// Because this is an iterator, the store request runs on the first MoveNext; a null store
        /// is treated as denied access and yields nothing instead of throwing.
        /// </summary>
        public IEnumerable<Contact> GetContacts(CancellationToken cancellationToken)
        {
            var contactStore = global::Windows.ApplicationModel.Contacts.ContactManager
                .RequestStoreAsync(global::Windows.ApplicationModel.Contacts.ContactStoreAccessType.AllContactsReadOnly)
                .ExecuteSynchronously(cancellationToken);
            if (contactStore == null)
            {
                Logging.Log("Contact store request was denied");
                yield break;
            }
            var windowsContacts = contactStore.FindContactsAsync().ExecuteSynchronously(cancellationToken);

            // The total is the full contact count, which matches one increment per yielded
            // contact.
            _progressService.SetCurrentComponent(string.Format(Localizable.CONTACTS_FROM_X, Localizable.PEOPLE), windowsContacts.Count);

            foreach (var windowsContact in windowsContacts)
            {
                // Cancellation is checked between contacts; the increment after the yield runs
                // only when the caller asks for the next item, so the last contact is counted only
                // if enumeration runs to the end.
                cancellationToken.ThrowIfCancellationRequested();
                yield return ContactConverter.FromWindowsContact(windowsContact);
                _progressService.IncrementProgress();
            }
        }

        /// <summary>
        /// Each calendar is filled with all of its events before it is yielded, so its progress
        /// advances within the MoveNext that produces it; cancellation reaches only the synchronous
        /// Windows calls here, not an explicit loop check.
        /// </summary>
        public IEnumerable<Calendar> GetCalendars(CancellationToken cancellationToken)
        {
            var appointmentStore = global::Windows.ApplicationModel.Appointments.AppointmentManager.RequestStoreAsync(global::Windows.ApplicationModel.Appointments.AppointmentStoreAccessType.AllCalendarsReadOnly)
                .ExecuteSynchronously(cancellationToken);
            if (appointmentStore == null)
            {
                Logging.Log("Calendar store request was denied");
                yield break;
            }
            var windowsAppointmentCalendars = appointmentStore.FindAppointmentCalendarsAsync().ExecuteSynchronously(cancellationToken);

            foreach (var windowsAppointmentCalendar in windowsAppointmentCalendars)
            {
                // Unexpanded results list a recurring series once, as its master, rather than once
                // per occurrence.
                var windowsAppointments = windowsAppointmentCalendar.FindUnexpandedAppointmentsAsync().ExecuteSynchronously(cancellationToken);
                // A calendar with no appointments gets no progress component and is not yielded at
                // all.
                if (windowsAppointments.Count == 0)
                {
                    continue;
                }

                _progressService.SetCurrentComponent(string.Format(Localizable.APPOINTMENTS_FROM_X, Localizable.CALENDAR), windowsAppointments.Count);

                var calendar = new Calendar(windowsAppointmentCalendar.DisplayName);
                foreach (var windowsAppointment in windowsAppointments)
                {
                    // Each hit is read again by its LocalId, and that re-read appointment is both
                    // checked for recurrence and converted.
                    var fullWindowsAppointment = windowsAppointmentCalendar.GetAppointmentAsync(windowsAppointment.LocalId).ExecuteSynchronously(cancellationToken);
                    IReadOnlyList<global::Windows.ApplicationModel.Appointments.AppointmentException> recurrenceExceptions = null;
                    // Exceptions are looked up only for recurring masters, as the full appointment
                    // shows them; for all others null is passed.
                    if (fullWindowsAppointment.Recurrence != null)
                    {
                        recurrenceExceptions = windowsAppointmentCalendar.FindExceptionsFromMasterAsync(windowsAppointment.LocalId).ExecuteSynchronously(cancellationToken);
                    }

                    calendar.Events.Add(EventConverter.FromAppointment(fullWindowsAppointment, recurrenceExceptions));
                    _progressService.IncrementProgress();
                }

                yield return calendar;
            }
        }

        /// <summary>
        /// One MailAccount is yielded per mailbox rather than per Windows account, so an account
        /// with two mailboxes yields two entries that share its display name in the progress label.
        /// </summary>
        public IEnumerable<MailAccount> GetMailAccounts(CancellationToken cancellationToken)
        {
            var windowsAccountStore = global::Windows.ApplicationModel.UserDataAccounts.UserDataAccountManager.RequestStoreAsync(global::Windows.ApplicationModel.UserDataAccounts.UserDataAccountStoreAccessType.AllAccountsReadOnly)
                .ExecuteSynchronously(cancellationToken);
            if (windowsAccountStore == null)
            {
                Logging.Log("User account store request was denied");
                yield break;
            }
            var windowsAccounts = windowsAccountStore.FindAccountsAsync().ExecuteSynchronously(cancellationToken);

            foreach (var account in windowsAccounts)
            {
                var mailboxes = account.FindEmailMailboxesAsync().ExecuteSynchronously(cancellationToken);
                foreach (var mailbox in mailboxes)
                {
                    var folders = GetFoldersInMailbox(mailbox, cancellationToken);

                    // The total is the sum of the folder counts read up front, but increments come
                    // only from walking each folder's MessageEnumerator; for example, folders
                    // holding 10 and 5 messages give a total of 15.
                    _progressService.SetCurrentComponent(string.Format(Localizable.MAIL_FROM_X, account.DisplayName), folders.Sum(m => m.MessageCount));

                    var mailAccount = MailAccountConverter.FromAccountAndMailbox(account, mailbox);
                    // Default paths are built with no parent path, so they are a bare display name
                    // plus ".mbox" and equal a Path in the folder list only for special folders
                    // directly under the root.
                    SetDefaultFoldersForAccount(mailAccount, mailbox, cancellationToken);

                    mailAccount.Folders = folders;

                    yield return mailAccount;
                }
            }
        }

        /// <summary>
        /// The root folder is only the starting point: its descendants are added, but the root
        /// itself is not.
        /// </summary>
        private List<MailFolder> GetFoldersInMailbox(global::Windows.ApplicationModel.Email.EmailMailbox mailbox, CancellationToken cancellationToken)
        {
            var rootFolder = mailbox.GetSpecialFolderAsync(global::Windows.ApplicationModel.Email.EmailSpecialFolderKind.Root).ExecuteSynchronously(cancellationToken);
            var folders = new List<MailFolder>();
            AddChildFolders(rootFolder, folders, null, cancellationToken);
            return folders;
        }

        /// <summary>
        /// Walks the tree pre-order, so each parent precedes its subfolders in outFolders.
        /// currentPath is the slash-joined chain of ancestor names and is null at the top; for
        /// example, Inbox with a child Work gives "Inbox.mbox" and then "Inbox/Work.mbox".
        /// </summary>
        private void AddChildFolders(global::Windows.ApplicationModel.Email.EmailFolder parentFolder, List<MailFolder> outFolders, string currentPath, CancellationToken cancellationToken)
        {
            var childFolders = parentFolder.FindChildFoldersAsync().ExecuteSynchronously(cancellationToken);
            foreach (var folder in childFolders)
            {
                var counts = folder.GetMessageCountsAsync().ExecuteSynchronously(cancellationToken);

                outFolders.Add(new MailFolder
                {
                    Path = GetFinalPathForMailFolder(folder, currentPath),
                    MessageCount = (int)counts.Total,
                    MessageEnumerator = () => GetMessagesInFolder(folder, cancellationToken),
                });

                // The prefix passed to children carries this folder's name without ".mbox", which
                // is added only to the last segment.
                AddChildFolders(folder, outFolders, AppendFolderNameToPath(folder, currentPath), cancellationToken);
            }
        }

        /// <summary>
        /// Reads batch after batch until the reader reports a non-success status or returns an
        /// empty batch; either one ends the sequence quietly. Each message adds one increment
        /// toward the total set in GetMailAccounts, and that increment runs when the next item is
        /// requested.
        /// </summary>
        private IEnumerable<MailMessage> GetMessagesInFolder(global::Windows.ApplicationModel.Email.EmailFolder folder, CancellationToken cancellationToken)
        {
            var reader = folder.GetMessageReader();
            Logging.LogV($"Processing mail messages from {folder.DisplayName}");
            while (true)
            {
                var batch = reader.ReadBatchAsync().ExecuteSynchronously(cancellationToken);
                if (batch.Status != global::Windows.ApplicationModel.Email.EmailBatchStatus.Success)
                {
                    break;
                }
                if (batch.Messages.Count == 0)
                {
                    break;
                }
                foreach (var message in batch.Messages)
                {
                    yield return MailMessageConverter.FromEmailMessage(message);
                    _progressService.IncrementProgress();
                }
            }
        }

        private static void SetDefaultFoldersForAccount(MailAccount account, global::Windows.ApplicationModel.Email.EmailMailbox mailbox, CancellationToken cancellationToken)
        {
            var inbox = mailbox.GetSpecialFolderAsync(global::Windows.ApplicationModel.Email.EmailSpecialFolderKind.Inbox).ExecuteSynchronously(cancellationToken);
            var draftbox = mailbox.GetSpecialFolderAsync(global::Windows.ApplicationModel.Email.EmailSpecialFolderKind.Drafts).ExecuteSynchronously(cancellationToken);
            var outbox = mailbox.GetSpecialFolderAsync(global::Windows.ApplicationModel.Email.EmailSpecialFolderKind.Outbox).ExecuteSynchronously(cancellationToken);
            var sentbox = mailbox.GetSpecialFolderAsync(global::Windows.ApplicationModel.Email.EmailSpecialFolderKind.Sent).ExecuteSynchronously(cancellationToken);
            var trashbox = mailbox.GetSpecialFolderAsync(global::Windows.ApplicationModel.Email.EmailSpecialFolderKind.DeletedItems).ExecuteSynchronously(cancellationToken);
            account.DefaultInboxPath = GetFinalPathForMailFolder(inbox, null);
            account.DefaultDraftboxPath = GetFinalPathForMailFolder(draftbox, null);
            account.DefaultOutboxPath = GetFinalPathForMailFolder(outbox, null);
            account.DefaultSentboxPath = GetFinalPathForMailFolder(sentbox, null);
            account.DefaultTrashboxPath = GetFinalPathForMailFolder(trashbox, null);
        }

        /// <summary>
        /// A null currentPath marks the top level: "Inbox" stays "Inbox", while under "Archive" it
        /// becomes "Archive/Inbox".
        /// </summary>
        private static string AppendFolderNameToPath(global::Windows.ApplicationModel.Email.EmailFolder folder, string currentPath)
        {
            if (currentPath == null)
            {
                return folder.DisplayName;
            }
            return currentPath + "/" + folder.DisplayName;
        }

        private static string GetFinalPathForMailFolder(global::Windows.ApplicationModel.Email.EmailFolder folder, string currentPath)
        {
            return AppendFolderNameToPath(folder, currentPath) + ".mbox";
        }
    }
}
