/*
 * Exposes Outlook calendars as Calendar models: each appointment folder of all accounts that has
 * items becomes one calendar of converted events. Both levels are lazy. Folders are read as the
 * caller iterates, and a calendar's Events sequence reads and converts its folder's items only
 * when enumerated, and again on each enumeration. An item that fails to convert is logged,
 * reported to analytics and left out.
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
    public class OutlookCalendarsDataProvider : IDataProvider<Models.Calendar>
    {
        private readonly IOutlookApplication _outlookApplication;
        private readonly IAnalyticsClient _analyticsClient;

        public string Source => "Outlook";
        public string LocalizedSource => Strings.OUTLOOK;

        public OutlookCalendarsDataProvider(IOutlookApplication outlookApplication, IAnalyticsClient analyticsClient)
        {
            _outlookApplication = outlookApplication;
            _analyticsClient = analyticsClient;
        }

        /// <summary>
        /// TryDataOperation guards only the building of the sequence; GetCalendars is an iterator,
        /// so its body runs later, while the caller enumerates.
        /// </summary>
        public IEnumerable<Models.Calendar> EnumerateItems(CancellationToken cancellationToken)
            => _outlookApplication.TryDataOperation(() => GetCalendars(cancellationToken), Enumerable.Empty<Models.Calendar>());

        private IEnumerable<Models.Calendar> GetCalendars(CancellationToken cancellationToken)
        {
            // A null account selects appointment folders from every mapped account.
            foreach (var folder in _outlookApplication.EnumerateFoldersOfType(null, OlItemType.olAppointmentItem, cancellationToken))
            {
                // Empty folders are skipped; EventCount is Items.Count, which includes items later
                // skipped.
                if (folder.Items.Count == 0) continue;
                yield return new Models.Calendar
                {
                    Name = folder.Name,
                    EventCount = folder.Items.Count,
                    Events = GetEventsInFolder(folder, cancellationToken)
                };
            }
        }

        private IEnumerable<Models.Event> GetEventsInFolder(MAPIFolder folder, CancellationToken cancellationToken)
        {
            foreach (var item in _outlookApplication.EnumerateItemsInFolder<AppointmentItem>(folder, cancellationToken))
            {
                Models.Event? calendarEvent = null;
                try
                {
                    // Recurring appointments come with their recurrence rule and exceptions.
                    calendarEvent = EventConverter.FromAppointmentItem(item, includeRecurrences: true);
                }
                catch (Exception e)
                {
                    Logging.Log($"Outlook: Failed to convert calendar event. {e}");
                    _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, e, "Outlook: Failed to convert calendar event"));
                }
                // Null after a failed conversion, so that item is skipped and enumeration
                // continues with the next one.
                if (calendarEvent != null)
                {
                    yield return calendarEvent;
                }
            }
        }
    }
}
