/*
 * Reads contacts, appointments, mail accounts and POP3 mail folders from Outlook through COM
 * interop, converting each item to the app's models as the caller enumerates. Folder maps for all
 * accounts are built lazily on first use and shared by every query, which also uses them to total
 * item counts for the progress service before iterating. Every public query goes through
 * TryDataOperation, and once an access-denied COM error clears HasPermission they all return empty
 * sequences. A watchdog built from the process utility and the callback runs from construction
 * until Dispose, which also cleans up built folder maps, quits Outlook and releases the COM
 * object.
 */
using SystemMigration.Data.Models;
using SystemMigration.Services;
using DrasaZa;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using DataResources = SystemMigration.Data.Resources.Localizable;

namespace SystemMigration.Data.Providers.Outlook
{
    internal class OutlookDataProvider : IOutlookDataProvider
    {
        private readonly Microsoft.Office.Interop.Outlook.Application _application;
        /// <summary>
        /// Built on the first read of Value, so account folders are not mapped until a query needs
        /// them; the Lazy caches the result, including an empty list.
        /// </summary>
        private readonly Lazy<List<FolderMap>> _folderMaps;
        private readonly IProfilingProgressService _progressService;
        private readonly OutlookPermissionPromptWatchdog _permissionPromptWatchdog;

        /// <summary>
        /// Null when there is no application object.
        /// </summary>
        internal string ApplicationVersion => _application?.Version;

        public OutlookDataProvider(IProcessUtility processUtility, IProfilingProgressService progressService, Action permissionPromptShownCallback) : this((Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046"))), processUtility, progressService, permissionPromptShownCallback)
        {
        }

        /// <summary>
        /// Starts true; TryDataOperation sets it false on the first access-denied error and nothing
        /// sets it back, so every later call returns its default.
        /// </summary>
        private bool HasPermission { get; set; } = true;

        internal OutlookDataProvider(Microsoft.Office.Interop.Outlook.Application application, IProcessUtility processUtility, IProfilingProgressService progressService, Action showPermissionInstructionsAction)
        {
            _application = application;
            _progressService = progressService;

            _permissionPromptWatchdog = new OutlookPermissionPromptWatchdog(processUtility, showPermissionInstructionsAction);
            // Started before any Outlook data is read; Dispose stops it.
            _permissionPromptWatchdog.Start();

            _folderMaps = new Lazy<List<FolderMap>>(InitFolderMaps);
        }

        public IEnumerable<Contact> GetContacts(CancellationToken cancellationToken)
        {
            // Returns an empty sequence instead once HasPermission is false.
            return TryDataOperation(() => _GetContacts(cancellationToken), Enumerable.Empty<Contact>());
        }

        public IEnumerable<Calendar> GetCalendars(CancellationToken cancellationToken)
        {
            return TryDataOperation(() => _GetCalendars(cancellationToken), Enumerable.Empty<Calendar>());
        }

        public IEnumerable<MailAccount> GetMailAccounts(CancellationToken cancellationToken)
        {
            return TryDataOperation(() => _GetMailAccounts(cancellationToken), Enumerable.Empty<MailAccount>());
        }

        public IEnumerable<MailFolder> GetMailForAccount(MailAccount account, CancellationToken cancellationToken)
        {
            return TryDataOperation(() => _GetMailForAccount(account, cancellationToken),
                Enumerable.Empty<MailFolder>());
        }

        /// <summary>
        /// Used as the deferred MessageEnumerator of each MailFolder, so the permission check runs
        /// when messages are requested, not when folders are listed.
        /// </summary>
        private IEnumerable<MailMessage> GetMailMessagesInFolder(MAPIFolder folder, CancellationToken cancellationToken)
        {
            return TryDataOperation(() => _GetMailMessagesInFolder(folder, cancellationToken),
                Enumerable.Empty<MailMessage>());
        }
        
        // ReSharper disable once SuspiciousTypeConversion.Global
        private IEnumerable<Contact> _GetContacts(CancellationToken cancellationToken)
        {
            var componentName = string.Format(DataResources.CONTACTS_FROM_X, DataResources.OUTLOOK);
            // Reading _folderMaps.Value here builds the maps on first use; the total gives
            // progress a known maximum before any item is read.
            var itemCount = GetTotalItemsOfType(OlItemType.olContactItem, _folderMaps.Value);
            _progressService.SetCurrentComponent(componentName, itemCount);

            foreach (var folder in EnumerateFoldersOfType(OlItemType.olContactItem, cancellationToken))
            {
                foreach (ContactItem contactItem in EnumerateItemsInFolder<ContactItem>(folder, cancellationToken))
                {
                    yield return ContactConverter.FromContactItem(contactItem);
                    // Runs only when the caller asks for the next item, so an item counts as done
                    // once the caller has moved past it.
                    _progressService.IncrementProgress();
                }
            }
        }

        // ReSharper disable once SuspiciousTypeConversion.Global
        private IEnumerable<Calendar> _GetCalendars(CancellationToken cancellationToken)
        {
            var componentName = string.Format(DataResources.APPOINTMENTS_FROM_X, DataResources.OUTLOOK);
            var itemCount = GetTotalItemsOfType(OlItemType.olAppointmentItem, _folderMaps.Value);
            _progressService.SetCurrentComponent(componentName, itemCount);

            foreach(var folder in EnumerateFoldersOfType(OlItemType.olAppointmentItem, cancellationToken))
            {
                var calendar = new Calendar(folder.Name);
                foreach(AppointmentItem appointmentItem in EnumerateItemsInFolder<AppointmentItem>(folder, cancellationToken))
                {
                    calendar.Events.Add(EventConverter.FromAppointmentItem(appointmentItem, true));
                    _progressService.IncrementProgress();
                }

                // Folders that yield no AppointmentItem produce no calendar.
                if(calendar.Events.Any())
                {
                    yield return calendar;
                }
            }
        }

        private IEnumerable<MailAccount> _GetMailAccounts(CancellationToken cancellationToken)
        {
            foreach(var folderMap in _folderMaps.Value)
            {
                // Cancellation is checked before each account.
                cancellationToken.ThrowIfCancellationRequested();
                yield return MailAccountConverter.FromAccount(folderMap.Account);
            }
        }

        // ReSharper disable once SuspiciousTypeConversion.Global
        private IEnumerable<MailFolder> _GetMailForAccount(MailAccount account, CancellationToken cancellationToken)
        {
            // Matches by SMTP address; if several maps share an address, the first one wins.
            var map = _folderMaps.Value.FirstOrDefault(m => m.Account.SmtpAddress == account.EmailAddress);
            if (map == null)
            {
                Logging.Log("Folder map not found for account " + account.DisplayName + "!");
                yield break;
            }

            // Only POP3 accounts yield folders; any other type ends the sequence without touching
            // progress.
            if (map.Account.AccountType != OlAccountType.olPop3)
            {
                yield break;
            }

            var componentName = string.Format(DataResources.MAIL_FROM_X, account.DisplayName);
            // Progress here covers only this account's mail folders.
            var itemCount = GetTotalItemsOfType(OlItemType.olMailItem, new[] { map });
            _progressService.SetCurrentComponent(componentName, itemCount);

            foreach (var folder in map.GetFoldersForItemsOfType(OlItemType.olMailItem))
            {
                // Empty folders are skipped; MessageCount takes the same Items.Count when the
                // folder entry is created.
                if (folder.Items.Count == 0) continue;

                yield return new MailFolder
                {
                    Path = MailAccountConverter.FixFolderPath(map.Account, folder.FolderPath),
                    MessageCount = folder.Items.Count,
                    MessageEnumerator = () => GetMailMessagesInFolder(folder, cancellationToken)
                };
            }
        }

        // ReSharper disable once SuspiciousTypeConversion.Global
        private IEnumerable<MailMessage> _GetMailMessagesInFolder(MAPIFolder folder, CancellationToken cancellationToken)
        {
            foreach (MailItem item in EnumerateItemsInFolder<MailItem>(folder, cancellationToken))
            {
                yield return MailMessageConverter.FromMailItem(item);
                _progressService.IncrementProgress();
            }
        }

        /// <returns>List of FolderMaps, may be an empty list if the user denied permission to Outlook items.</returns>
        private List<FolderMap> InitFolderMaps()
        {
            var maps = new List<FolderMap>();
            Accounts accounts;
            try
            {
                accounts = _application.Session.Accounts;
            }
            catch (Exception e)
            {
                Logging.Log($"Failed to access Outlook accounts: {e}");
                // If the session's accounts cannot be read, the empty list becomes the cached Lazy
                // value, so every later query sees no accounts.
                return maps;
            }
            foreach (Account account in accounts)
            {
                try
                {
                    // If user denies permission, func returns null.
                    var map = TryDataOperation(() => FolderMap.FromAccount(account, true), null);
                    // A null map stops the loop for all remaining accounts while keeping maps
                    // already added; any other exception only skips the failing account.
                    if (map == null) break;

                    maps.Add(map);
                }
                catch (Exception e)
                {
                    Logging.Log(
                        string.Format("Failed to map folders for account '{0}': {1}", account.DisplayName, e));
                }
            }
            return maps;
        }

        /// <summary>
        /// Calls func while permission remains; a COM error with code -2147467260 clears
        /// HasPermission and falls through to defaultValue, which is also returned on every later
        /// call. Other exceptions propagate to the caller.
        /// </summary>
        private T TryDataOperation<T>(Func<T> func, T defaultValue)
        {
            if (HasPermission)
            {
                try
                {
                    return func();
                }
                catch (COMException e) when (e.ErrorCode == -2147467260)
                {
                    // If the user denies access, then they will get permission prompts
                    // constantly, every time Outlook does something.  So just give up
                    // on Outlook data altogether, since it's simpler that way.
                    Logging.Log("User denied permission to Outlook data.");
                    HasPermission = false;
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Walks every account's folders for the item type, checking cancellation before each
        /// folder is handed out.
        /// </summary>
        private IEnumerable<MAPIFolder> EnumerateFoldersOfType(OlItemType type, CancellationToken cancellationToken)
        {
            foreach (var map in _folderMaps.Value)
            {
                foreach (var folder in map.GetFoldersForItemsOfType(type))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return folder;
                }
            }
        }

        /// <summary>
        /// Keeps only items of type T, silently skipping items of any other class; cancellation is
        /// checked before each item.
        /// </summary>
        private static IEnumerable<T> EnumerateItemsInFolder<T>(MAPIFolder folder, CancellationToken cancellationToken)
            where T : class
        {
            foreach (var item in folder.Items)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (item is T tItem)
                {
                    yield return tItem;
                }
            }
        }

        /// <summary>
        /// Sums Items.Count over every matching folder in the given maps, counting all items
        /// regardless of their class.
        /// </summary>
        private static int GetTotalItemsOfType(OlItemType type, IEnumerable<FolderMap> maps) =>
            maps.SelectMany(m => m.GetFoldersForItemsOfType(type)).Sum(m => m.Items.Count);

        public void Dispose()
        {
            // stop listening for permission prompt
            _permissionPromptWatchdog.Stop();
            
            // delete each temp objects map
            if (_folderMaps.IsValueCreated)
            {
                foreach (var folderMap in _folderMaps.Value)
                {
                    folderMap.CleanUp();
                }
            }
            
            // quit in case we need to start it fresh later
            _application.Quit();

            // release our com object
            Util.ReleaseComObject(_application);

            // collect garbage
            GC.Collect();
        }
    }
}
