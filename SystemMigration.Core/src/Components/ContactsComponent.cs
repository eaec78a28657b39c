/*
 * Gathers contacts from every provider into one list of dictionaries and writes them as a single
 * AddressBook.mab plist under "contacts/addressbook". Providers are read in the order given, and
 * each contact is appended in enumeration order, so the file keeps that order and keeps duplicates
 * across sources. Populate fills _file and _count, which GetSize, GetCount and GetFiles then read.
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
    /// Merges contacts from every provider into one AddressBook.mab plist.
    /// </summary>
    public class ContactsComponent : Component
    {
        #region Properties

        public override string Type => "Contacts";
        public override string Name => Strings.CONTACTS;
        public override string LocalizedDescription => Strings.CONTACTS;

        #endregion

        #region Variables

        private File _file;
        private int _count;

        private readonly string _username;
        private readonly IEnumerable<IDataProvider<Contact>> _dataProviders;

        #endregion

        #region Constructors

        public ContactsComponent(string username, IEnumerable<IDataProvider<Contact>> dataProviders)
        {
            _username = username;
            _dataProviders = dataProviders;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Errors are caught twice: per contact, so one bad contact doesn't stop the provider, and
        /// per provider, so one failing source doesn't stop the others.
        /// </summary>
        protected override bool Populate(IProfilingProgressService progressService, CancellationToken cancellationToken)
        {
            // Shared by all providers, so one file holds every source's contacts.
            var contactDictionaries = new List<Dictionary<string, object>>();

            foreach (var dataProvider in _dataProviders)
            {
                // The progress label changes per provider, so the user sees which source is being
                // read.
                progressService.SetCurrentComponent(string.Format(Strings.CONTACTS_FROM_X, dataProvider.LocalizedSource));

                try
                {
                    // Local count only feeds the per-provider log line; _count keeps the total
                    // across providers.
                    var count = 0;
                    foreach (Contact contact in dataProvider.EnumerateItems(cancellationToken))
                    {
                        try
                        {
                            // The dictionary is added before the counters move, so a contact whose
                            // conversion throws changes neither count nor progress.
                            contactDictionaries.Add(DictionaryConverter.FromObject(contact));
                            progressService.IncrementProgress();
                            count++;
                            _count++;
                        }
                        catch (Exception ex)
                        {
                            Logging.Log($"Failed to load a contact from {dataProvider.Source}: {ex}");
                            AddException(ex);
                        }
                    }

                    Logging.Log($"Added {count} contacts from {dataProvider.Source}");
                }
                catch (Exception ex)
                {
                    // Catches failures from enumeration itself; contacts already added from this
                    // provider stay in the list.
                    Logging.Log($"Failed to load contacts from {dataProvider.Source}: {ex}");
                    AddException(ex);
                }
            }
            
            // No file is written when nothing converted, so GetSize and GetFiles stay empty.
            if (!contactDictionaries.Any())
            {
                return false;
            }

            var archiveComponents = new[] {"contacts", "addressbook"};
            _file = new PlistFile(contactDictionaries,
                       File.EncodedArchiveURLString(_username, archiveComponents, "AddressBook.mab"));
            // Points at the addressbook folder rather than the file, and is set only when a file
            // was written.
            Attributes[KnownAttributes.RootUrl] = File.EncodedArchiveURLString(_username, archiveComponents);
            
            return true;
        }

        public override long GetSize()
        {
            // Zero before Populate or when no contact converted, since _file is then null.
            return _file?.GetFileSize() ?? 0;
        }

        public override int GetCount()
        {
            return _count;
        }

        public override IEnumerable<File> GetFiles()
        {
            return _file == null ? Enumerable.Empty<File>() : new[] { _file };
        }

        #endregion
    }
}
