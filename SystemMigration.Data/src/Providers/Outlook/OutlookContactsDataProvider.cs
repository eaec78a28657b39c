/*
 * Exposes Outlook contacts as one flat, lazy sequence of Contact models. It walks every contact
 * folder of all accounts and converts each contact item in turn. Items that fail to convert are
 * logged, reported to analytics and dropped, and enumeration carries on.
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
    public class OutlookContactsDataProvider : IDataProvider<Contact>
    {
        private readonly IOutlookApplication _outlookApplication;
        private readonly IAnalyticsClient _analyticsClient;

        public string Source => "Outlook";
        public string LocalizedSource => Strings.OUTLOOK;

        public OutlookContactsDataProvider(IOutlookApplication outlookApplication, IAnalyticsClient analyticsClient)
        {
            _outlookApplication = outlookApplication;
            _analyticsClient = analyticsClient;
        }

        /// <summary>
        /// The fallback covers only creating the iterator; folders and items are read later, as the
        /// caller enumerates.
        /// </summary>
        public IEnumerable<Contact> EnumerateItems(CancellationToken cancellationToken)
            => _outlookApplication.TryDataOperation(() => GetContacts(cancellationToken), Enumerable.Empty<Contact>());

        private IEnumerable<Contact> GetContacts(CancellationToken cancellationToken)
        {
            foreach (var folder in _outlookApplication.EnumerateFoldersOfType(null, OlItemType.olContactItem, cancellationToken))
            {
                // Only ContactItem objects are yielded, so other item kinds in a contact folder
                // never reach the converter.
                foreach (var item in _outlookApplication.EnumerateItemsInFolder<ContactItem>(folder, cancellationToken))
                {
                    Contact? contact = null;
                    try
                    {
                        contact = ContactConverter.FromContactItem(item);
                    }
                    catch (Exception e)
                    {
                        Logging.Log($"Outlook: Failed to convert contact. {e}");
                        _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, e, "Outlook: Failed to convert contact"));
                    }
                    // A contact left null by a failed conversion is skipped.
                    if (contact != null)
                    {
                        yield return contact;
                    }
                }
            }
        }
    }
}
