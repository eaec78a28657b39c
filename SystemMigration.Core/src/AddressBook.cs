/*
 * Gathers contacts from three providers into one list of dictionaries, serializes that list as a
 * property list, and exposes it as a single archive file plus a RootURL attribute. All the work
 * happens in the constructor, so Attributes, Files and GetContactCount only return what it stored.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SystemMigration.Core.Archives;
using SystemMigration.Data.Providers.Outlook;
using SystemMigration.Data.Providers.SystemContacts;
using SystemMigration.Data.Providers.Windows;
using SystemMigration.Data.Serialization;
using SystemMigration.Data.Models;

namespace SystemMigration.Core
{
    public class AddressBook : IBackingObject
    {
        private readonly Dictionary<string, object> attributes;
        private readonly int _contactCount = 0;
        private readonly LinkedList<File> _files = new LinkedList<File>();

        public AddressBook(string shortName, IOutlookDataProvider outlookDataProvider, IWindowsDataProvider windowsDataProvider, SystemContactDataProvider systemContactDataProvider, CancellationToken cancellationToken)
        {
            var allContacts = new List<Dictionary<string, object>>();
            try
            {
                // Converts each contact to a dictionary and appends it to the shared list,
                // counting as it goes; the log line is skipped when a provider yields nothing.
                void LoadContacts(string providerName, IEnumerable<Contact> source)
                {
                    var added = 0;
                    foreach (var contact in source)
                    {
                        allContacts.Add(DictionaryConverter.FromObject(contact));
                        added++;
                    }

                    if (added <= 0)
                    {
                        return;
                    }

                    DrasaZa.Logging.Log($"Added {added} contacts from {providerName}");
                }

                // Providers are read in this fixed order, so the serialized list holds the Outlook
                // contacts first, then People, then System.
                LoadContacts("Outlook", outlookDataProvider.GetContacts(cancellationToken));
                LoadContacts("People", windowsDataProvider.GetContacts(cancellationToken));
                LoadContacts("System", systemContactDataProvider.GetContacts(cancellationToken));

                _contactCount = allContacts.Count;

                var subpath = new[] { "contacts", "addressbook" };
                var rootURL = File.EncodedArchiveURLString(shortName, subpath, null);

                // RootURL is set even when there are zero contacts; only the data file depends on
                // the count.
                attributes = new Dictionary<string, object> { { "RootURL", rootURL } };

                // With no contacts no file is added, so Files() returns an empty list.
                if (_contactCount == 0)
                {
                    return;
                }

                var data = DrasaZa.PListSerialization.SerializeToBytes(allContacts, false);
                const string fileName = "AddressBook.mab";
                var fileUrlString = File.EncodedArchiveURLString(shortName, subpath, fileName);
                var plistFile = new PlistFile(data, fileUrlString);
                _files.AddLast(plistFile);
            }
            catch (Exception ex)
            {
                Analytics.Client.SendEvents(SystemMigration.Analytics.Event.ForException(ex, true, null));
                DrasaZa.Logging.Log("Failed to load address book. Reason: {0}", ex.ToString());
                // Any exception, whether from a provider or the serializer, forces the count to 0,
                // even if earlier providers had already returned contacts.
                _contactCount = 0;
            }
        }

        /// <summary>
        /// The file list is built in the constructor, so nothing is left to populate here and
        /// cancel is not read.
        /// </summary>
        public void PopulateFiles(ref bool cancel)
        {
            // no-op
        }

        public int GetContactCount() => _contactCount;

        #region IBackingObject Members

        public Dictionary<string, object> Attributes() => attributes;

        public LinkedList<File> Files() => _files;

        public virtual void CleanUp()
        {
        }

        #endregion
    }
}
