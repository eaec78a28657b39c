/*
 * Turns Outlook task folders from every account into reminder lists, one per non-empty folder.
 * Folders come from EnumerateFoldersOfType and items from EnumerateItemsInFolder of TaskItem, so
 * items in a folder that are not tasks are dropped. Nothing is read from Outlook until the caller
 * enumerates. GetRemindersInFolder is itself lazy, so a list's tasks are converted only when its
 * Reminders sequence is enumerated. The same cancellation token is passed down to both the folder
 * and the item enumeration.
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
    public class OutlookRemindersDataProvider : IDataProvider<ReminderList>
    {
        private readonly IOutlookApplication _outlookApplication;
        private readonly IAnalyticsClient _analyticsClient;

        public string Source => "Outlook";
        public string LocalizedSource => Strings.OUTLOOK;

        public OutlookRemindersDataProvider(IOutlookApplication outlookApplication, IAnalyticsClient analyticsClient)
        {
            _outlookApplication = outlookApplication;
            _analyticsClient = analyticsClient;
        }

        /// <summary>
        /// Lazy sequence: TryDataOperation only covers creating the iterator, not enumeration
        /// errors.
        /// </summary>
        public IEnumerable<ReminderList> EnumerateItems(CancellationToken cancellationToken)
            => _outlookApplication.TryDataOperation(() => GetReminderLists(cancellationToken), Enumerable.Empty<ReminderList>());

        private IEnumerable<ReminderList> GetReminderLists(CancellationToken cancellationToken)
        {
            // A null account asks for task folders from all accounts rather than just one.
            foreach (var folder in _outlookApplication.EnumerateFoldersOfType(null, OlItemType.olTaskItem, cancellationToken))
            {
                // Empty task folders are skipped. ReminderCount counts all items, including any
                // that later fail conversion.
                if (folder.Items.Count == 0) continue;
                yield return new ReminderList
                {
                    Name = folder.Name,
                    ReminderCount = folder.Items.Count,
                    Reminders = GetRemindersInFolder(folder, cancellationToken)
                };
            }
        }

        private IEnumerable<Models.Reminder> GetRemindersInFolder(MAPIFolder folder, CancellationToken cancellationToken)
        {
            // Tasks that fail conversion are logged and reported, then skipped.
            foreach (var item in _outlookApplication.EnumerateItemsInFolder<TaskItem>(folder, cancellationToken))
            {
                Models.Reminder? reminder = null;
                try
                {
                    reminder = ReminderConverter.FromTaskItem(item);
                }
                catch (Exception e)
                {
                    Logging.Log($"Outlook: Failed to convert reminder. {e}");
                    _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, e, "Outlook: Failed to convert reminder"));
                }
                // C# does not allow a yield return inside a try block that has a catch. The result
                // is therefore kept in reminder and yielded after the try, and a failed conversion
                // leaves it null.
                if (reminder != null)
                {
                    yield return reminder;
                }
            }
        }
    }
}
