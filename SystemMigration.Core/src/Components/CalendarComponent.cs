/*
 * Turns each calendar from one data provider into its own .mcal plist file, all under a
 * "calendars" folder for that provider's source. Populate has to run before GetSize, GetCount and
 * GetFiles mean anything, since it fills _files and _count, which those methods only read. An
 * exception thrown while enumerating the provider itself is outside the per-calendar try, so it
 * leaves Populate.
 */
using DrasaZa;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SystemMigration.Services;
using SystemMigration.Data.Models;
using SystemMigration.Data.Providers;
using SystemMigration.Data.Serialization;
using File = SystemMigration.Core.Archives.File;
using PlistFile = SystemMigration.Core.Archives.PlistFile;
using Strings = SystemMigration.SharedResources.Strings;

namespace SystemMigration.Core.Components
{
    /// <summary>
    /// Writes one .mcal plist per calendar from one data provider.
    /// </summary>
    public class CalendarComponent : Component
    {
        #region Properties

        public override string Type => "CalendarSet";
        public override string Name => _dataProvider.LocalizedSource;
        public override string LocalizedDescription => string.Format(Strings.CALENDARS_FROM, _dataProvider.LocalizedSource);

        #endregion

        #region Variables

        /// <summary>
        /// One entry per calendar that converted, in the order the provider yields them.
        /// </summary>
        private readonly LinkedList<File> _files = new LinkedList<File>();
        /// <summary>
        /// Counts events across all calendars, not calendars.
        /// </summary>
        private int _count;

        private readonly string _username;
        private readonly IDataProvider<Calendar> _dataProvider;

        #endregion

        #region Constructors

        public CalendarComponent(string username, IDataProvider<Calendar> dataProvider)
        {
            _username = username;
            _dataProvider = dataProvider;
            Source = dataProvider.Source;
        }

        #endregion

        #region Methods

        /// <summary>
        /// A failing calendar is logged and recorded, and the loop moves on; events counted before
        /// the failure stay in _count.
        /// </summary>
        protected override bool Populate(IProfilingProgressService progressService, CancellationToken cancellationToken)
        {
            progressService.SetCurrentComponent(string.Format(Strings.CALENDARS_FROM, _dataProvider.LocalizedSource));

            var archiveComponents = new[] { "calendars" };
            foreach (Calendar calendar in _dataProvider.EnumerateItems(cancellationToken))
            {
                try
                {
                    var events = new List<Event>();
                    // Events are read once into a fresh list, so the serialized calendar holds
                    // exactly what was counted here.
                    foreach (Event @event in calendar.Events)
                    {
                        events.Add(@event);
                        _count++;
                        progressService.IncrementProgress();
                    }

                    // EventCount is copied from the source calendar, not recomputed from events,
                    // so the two can differ.
                    Dictionary<string, object> dictionary = DictionaryConverter.FromObject(
                        new Calendar {Name = calendar.Name, EventCount = calendar.EventCount, Events = events});
                    // The file name is a new GUID under the provider's source folder, e.g.
                    // "Outlook/<guid>.mcal" for a source named Outlook, so two calendars with the
                    // same name never collide.
                    var file = new PlistFile(
                        dictionary, File.EncodedArchiveURLString(_username, archiveComponents,
                            $"{_dataProvider.Source}/{Guid.NewGuid()}.mcal"));
                    
                    _files.AddLast(file);
                }
                catch (Exception ex)
                {
                    Logging.Log($"Failed to load calendars from {_dataProvider.Source}: {ex}");
                    AddException(ex);
                }
            }

            // Points at the provider's folder, and is set even when no calendar converted.
            Attributes[KnownAttributes.RootUrl] = File.EncodedArchiveURLString(_username, archiveComponents, _dataProvider.Source);

            // Reports success only if at least one calendar file was built.
            return _files.Any();
        }

        public override long GetSize()
        {
            // Adds up each file's size; zero before Populate or when every calendar failed.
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

        #endregion
    }
}
