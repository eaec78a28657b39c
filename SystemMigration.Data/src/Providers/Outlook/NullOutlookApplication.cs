/*
 * Stands in for the Outlook application when there is none to use. Every operation returns nothing
 * and touches no Outlook object, so callers run the same code path and simply see no accounts,
 * folders or items.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OutlookInterop = Microsoft.Office.Interop.Outlook;

namespace SystemMigration.Data.Providers.Outlook
{
        internal class NullOutlookApplication : IOutlookApplication
        {
                /// <summary>
                /// The supplied function is never invoked; the caller's default value is returned
                /// as is.
                /// </summary>
                public T TryDataOperation<T>(System.Func<T> func, T defaultValue)
                    => defaultValue;

                public IEnumerable<OutlookInterop.Account> EnumerateAccounts(CancellationToken cancellationToken)
                    => Enumerable.Empty<OutlookInterop.Account>();

                public IEnumerable<OutlookInterop.MAPIFolder> EnumerateFoldersOfType(OutlookInterop.Account account, OutlookInterop.OlItemType type, CancellationToken cancellationToken)
                    => Enumerable.Empty<OutlookInterop.MAPIFolder>();

                public IEnumerable<T> EnumerateItemsInFolder<T>(OutlookInterop.MAPIFolder folder, CancellationToken cancellationToken) where T : class
                    => Enumerable.Empty<T>();

                public void Dispose()
                {
                }
        }
}
