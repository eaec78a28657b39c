/*
 * Reads all contacts read-only from the Windows People store and yields each one converted by
 * ContactConverter. The body runs lazily, on first enumeration.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Threading;
using Windows.ApplicationModel.Contacts;
using SystemMigration.Data.Models;
using SystemMigration.SharedResources;
using Windows.Foundation;
using SystemMigration.Data.Extensions;
using DrasaZa;
using Contact = SystemMigration.Data.Models.Contact;

namespace SystemMigration.Data.Providers.Windows
{
    [SupportedOSPlatform("windows10.0.10240.0")]
    public class WindowsContactsDataProvider : IDataProvider<Contact>
    {
        public string Source => "People";

        public string LocalizedSource => Strings.PEOPLE;

        public IEnumerable<Contact> EnumerateItems(CancellationToken cancellationToken)
        {
            ContactStore store = null;
            // Refusal, whether thrown as UnauthorizedAccessException or returned as a null store,
            // ends in the same logged, empty result.
            try
            {
                store = ContactManager.RequestStoreAsync(ContactStoreAccessType.AllContactsReadOnly).ExecuteSynchronously(cancellationToken);
            }
            catch (UnauthorizedAccessException)
            {
            }

            if (store == null)
            {
                Logging.Log("Contact store request was denied");
                yield break;
            }

            var contacts = store.FindContactsAsync().ExecuteSynchronously(cancellationToken);
            foreach (var winContact in contacts)
            {
                // Checked before each conversion, so a cancel stops a long contact list between
                // items by throwing OperationCanceledException.
                cancellationToken.ThrowIfCancellationRequested();
                yield return ContactConverter.FromWindowsContact(winContact);
            }
        }
    }
}
