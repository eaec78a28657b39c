/*
 * Wraps an Outlook COM application object and gives the data providers its accounts, the folders
 * of a given item type and the items in a folder. These come as lazy sequences that check a
 * cancellation token as they go. A permission-prompt watchdog starts with the object and stops in
 * Dispose. Folder maps for all accounts are built once, on first enumeration, and shared by later
 * calls. COM calls go through TryDataOperation, which shares one access flag: after a denial or
 * exhausted RPC retries the flag turns off, and from then on every such call returns its default
 * value without calling Outlook.
 */
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;
using SystemMigration.Analytics;
using SystemMigration.Services;
using DrasaZa;
using Exception = System.Exception;

namespace SystemMigration.Data.Providers.Outlook
{
    /// <summary>
    /// Non-exhaustive IOutlookApplication implementation
    /// </summary>
    internal class OutlookApplication : IOutlookApplication
    {
        private readonly Application _application;
        private readonly IAnalyticsClient _analyticsClient;
        private readonly Lazy<List<FolderMap>> _folderMaps;
        private readonly OutlookPermissionPromptWatchdog _permissionPromptWatchdog;

        internal string? ApplicationVersion => _application?.Version;

        /// <summary>
        /// Starts true and is only ever set to false, by TryDataOperation; nothing sets it back, so
        /// one denial ends data access for the object's lifetime.
        /// </summary>
        private bool CanAccessData { get; set; } = true;

        /// <summary>
        /// Off Windows the Application is constructed directly; on Windows it is created by COM
        /// activation from the class ID and then handed to the internal constructor.
        /// </summary>
        public OutlookApplication(IProcessUtility processUtility, IAlertService alertService, IThreading threading, IAnalyticsClient analyticsClient)
            : this(!OperatingSystem.IsWindows() ? new Application() : (Application)Activator.CreateInstance(
                    Marshal.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046"))!)!,
                    processUtility, alertService, threading, analyticsClient)
        {
        }

        internal OutlookApplication(Application application, IProcessUtility processUtility, IAlertService alertService, IThreading threading, IAnalyticsClient analyticsClient)
        {
            _application = application;
            _analyticsClient = analyticsClient;

            _permissionPromptWatchdog = new OutlookPermissionPromptWatchdog(processUtility, alertService, threading);
            _permissionPromptWatchdog.Start();

            // Lazy defers account and folder mapping until the first enumeration, and Dispose
            // checks IsValueCreated so it never builds the maps only to clean them up.
            _folderMaps = new Lazy<List<FolderMap>>(InitFolderMaps);
        }

        public T? TryDataOperation<T>(Func<T?> func, T? defaultValue)
        {
            return TryDataOperation(func, defaultValue, 1);
        }

        /// <summary>
        /// Access-denied codes turn access off and return the default. An unavailable RPC server is
        /// retried after a one-second pause; since attemptNumber starts at 1, that allows five
        /// retries and six calls in all. After that, access is turned off and the error is reported
        /// and rethrown. Any other COM error is logged and reported, and the default is returned.
        /// Non-COM exceptions pass through unchanged.
        /// </summary>
        private T? TryDataOperation<T>(Func<T?> func, T? defaultValue, int attemptNumber)
        {
            if (CanAccessData)
            {
                try
                {
                    return func();
                }
                catch (COMException e) when (e.ErrorCode == -2147467260 /*Operation aborted. (Exception from HRESULT: 0x80004004 (E_ABORT))*/
                                              || e.ErrorCode == -2147467259 /*Unspecified error (Exception from HRESULT: 0x80004005 (E_FAIL))*/)
                {
                    Logging.Log($"Outlook: User denied access to data");
                    CanAccessData = false;
                }
                catch (COMException e) when (e.ErrorCode == -2147023174 /*The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)*/)
                {
                    if (attemptNumber <= MaxRetryAttempts)
                    {
                        Logging.Log($"Outlook: RPC server unavailable; will retry.");
                        Thread.Sleep(RetryAttemptDelay);
                        return TryDataOperation(func, defaultValue, attemptNumber + 1);
                    }
                    else
                    {
                        CanAccessData = false;
                        Logging.Log($"Outlook: RPC server unavailable; all retry attempts failed.");
                        _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, e));
                        throw;
                    }
                }
                catch (COMException e)
                {
                    Logging.Log($"Outlook: Unexpected error: {e}");
                    _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, e));
                }
            }

            return defaultValue;
        }

        public IEnumerable<Account> EnumerateAccounts(CancellationToken cancellationToken)
        {
            // Yields one account per folder map, so accounts whose mapping failed or was cut short
            // are not listed.
            foreach (var folderMap in _folderMaps.Value)
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return folderMap.Account;
            }
        }

        public IEnumerable<MAPIFolder> EnumerateFoldersOfType(Account? account, OlItemType type, CancellationToken cancellationToken)
        {
            foreach (var folderMap in _folderMaps.Value)
            {
                // A null account matches every map; otherwise only the map whose account is equal
                // is used.
                if (account == null || folderMap.Account.Equals(account))
                {
                    foreach (var folder in folderMap.GetFoldersForItemsOfType(type))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        yield return folder;
                    }
                }
            }
        }

        public IEnumerable<T> EnumerateItemsInFolder<T>(MAPIFolder folder, CancellationToken cancellationToken) where T : class
        {
            // The empty fallback enumerator makes the loop end at once when the folder's items
            // can't be read.
            var enumerator = TryDataOperation(() => folder.Items.GetEnumerator(), Enumerable.Empty<T>().GetEnumerator())!;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A COM failure while advancing counts as the end of the folder, so the sequence
                // stops early instead of throwing.
                if (!TryDataOperation(() => enumerator.MoveNext(), false))
                {
                    break;
                }
                // Items of other types in the folder are skipped.
                if (enumerator.Current is T item)
                {
                    yield return item;
                }
            }
        }

        private List<FolderMap> InitFolderMaps()
        {
            var folderMaps = new List<FolderMap>();
            Accounts accounts;
            try
            {
                // If the accounts collection can't be read, an empty list is returned and cached
                // by Lazy, so every enumeration yields nothing.
                accounts = _application.Session.Accounts;
            }
            catch (Exception e)
            {
                Logging.Log($"Outlook: Failed to access accounts: {e}");
                return folderMaps;
            }

            foreach (Account account in accounts)
            {
                try
                {
                    var folderMap = TryDataOperation(() => FolderMap.FromAccount(account, excludeCloudFolders: true), null);
                    // Null means TryDataOperation returned its default, which also happens on
                    // every later call once access is off, so mapping stops for all remaining
                    // accounts.
                    if (folderMap == null) break;

                    folderMaps.Add(folderMap);
                }
                catch (Exception e)
                {
                    // An exception escaping TryDataOperation, such as the rethrown RPC error,
                    // skips only this account, but access is then off, so the next account ends
                    // the loop.
                    Logging.Log($"Outlook: Failed to map folders for account '{account.DisplayName}': {e}");
                }
            }

            return folderMaps;
        }

        public void Dispose()
        {
            _permissionPromptWatchdog.Stop();
            if (_folderMaps.IsValueCreated)
            {
                foreach (var folderMap in _folderMaps.Value)
                {
                    folderMap.CleanUp();
                }
            }
            try
            {
                _application.Quit();
            }
            catch (COMException e)
            {
                Logging.Log($"Outlook: Failed to quit: {e}");
            }
            // Release runs even when Quit failed, because that COM exception is caught and only
            // logged.
            Util.ReleaseComObject(_application);
            GC.Collect();
        }

        private static readonly TimeSpan RetryAttemptDelay = TimeSpan.FromSeconds(1);
        private const int MaxRetryAttempts = 5;
    }
}
