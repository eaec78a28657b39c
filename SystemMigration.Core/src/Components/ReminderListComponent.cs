/*
 * Packages the reminder lists from a data provider as archive files. Populate walks each list,
 * copies its reminders while counting them and advancing progress, converts a new ReminderList
 * holding the name, reported count and copied reminders into a dictionary, and stores it as a
 * plist named by a fresh GUID in the provider's Source folder under "reminders". After the loop,
 * it records that folder's archive URL under KnownAttributes.RootUrl. GetCount reports reminders,
 * not files, while GetSize sums the stored files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DrasaZa;
using SystemMigration.Core.Archives;
using File = SystemMigration.Core.Archives.File;
using SystemMigration.Data.Models;
using SystemMigration.Data.Serialization;
using SystemMigration.SharedResources;
using SystemMigration.Data.Providers;
using SystemMigration.Services;

namespace SystemMigration.Core.Components;

public class ReminderListComponent : Component
{
    public override string Type => "ReminderList";
    public override string Name => _dataProvider.LocalizedSource;

    public override string LocalizedDescription => string.Format(Strings.TASKS_FROM_X, _dataProvider.LocalizedSource);

    /// <summary>
    /// Counts reminders across all lists. It is raised before conversion, so reminders from a list
    /// that later fails still count.
    /// </summary>
    private int _count;
    private readonly string _username;
    private readonly IDataProvider<ReminderList> _dataProvider;

    private readonly LinkedList<File> _files = new();

    public ReminderListComponent(string username, IDataProvider<ReminderList> dataProvider)
    {
        _username = username;
        _dataProvider = dataProvider;
        Source = dataProvider.Source;
    }

    public override bool IsSupportedInSchemaVersion(int schemaVersion)
    {
        // Available in schema version 1 and above.
        return schemaVersion >= 1;
    }

    protected override bool Populate(IProfilingProgressService progressService, CancellationToken cancellationToken)
    {
        progressService.SetCurrentComponent(string.Format(Strings.TASKS_FROM_X, _dataProvider.LocalizedSource));

        var archiveComponents = new [] { "reminders" };

        // Cancellation is left to EnumerateItems, which receives the token. The loop itself does
        // not check it.
        foreach (ReminderList list in _dataProvider.EnumerateItems(cancellationToken))
        {
            try
            {
                var reminders = new List<Reminder>();

                foreach (Reminder reminder in list.Reminders)
                {
                    reminders.Add(reminder);
                    _count++;
                    progressService.IncrementProgress();
                }

                // create a dictionary serialization of this list
                var dictionary = DictionaryConverter.FromObject(new ReminderList { Name = list.Name, ReminderCount = list.ReminderCount, Reminders = reminders });
                // The GUID file name keeps lists with the same name from overwriting each other,
                // for example under "Source/<guid>.reminders".
                var file = new PlistFile(dictionary, File.EncodedArchiveURLString(_username, archiveComponents, $"{_dataProvider.Source}/{Guid.NewGuid()}.reminders"));

                _files.AddLast(file);
            }
            catch (Exception e)
            {
                // A failure in one list skips only that list, and later lists are still processed.
                Logging.Log($"Failed to load calendars from {_dataProvider.Source}: {e}");
                AddException(e);
            }
        }

        // Set even when no list produced a file.
        Attributes[KnownAttributes.RootUrl] = File.EncodedArchiveURLString(_username, archiveComponents, _dataProvider.Source);

        return _files.Any();
    }

    public override long GetSize()
    {
        // Recomputed on each call from the stored files, so it reflects only lists that converted
        // successfully.
        return _files.Sum(file => file.GetFileSize());
    }

    public override int GetCount()
    {
        return _count;
    }

    public override IEnumerable<File> GetFiles()
    {
        return _files;
    }
}
