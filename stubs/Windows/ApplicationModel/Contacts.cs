// Stands in for WinRT Windows.ApplicationModel.Contacts: the user's People store, kept in memory for
// this process, filled and read the way a Windows app does (RequestStoreAsync, CreateContactListAsync,
// SaveContactAsync, FindContactsAsync). Strings default to empty, as WinRT strings are never null.
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.ApplicationModel.Contacts
{
    public enum ContactStoreAccessType
    {
        AppContactsReadWrite = 0,
        AllContactsReadOnly = 1,
    }

    public static class ContactManager
    {
        private static readonly ContactStore Store = new();

        /// <summary>
        /// The access type is ignored, so both values return the one shared store, readable and
        /// writable.
        /// </summary>
        public static IAsyncOperation<ContactStore> RequestStoreAsync(ContactStoreAccessType accessType) => AsyncInfo.Run(() => Store);
    }

    public sealed class ContactStore
    {
        private readonly List<ContactList> _lists = new();

        internal ContactStore()
        {
        }

        public IAsyncOperation<ContactList> CreateContactListAsync(string displayName)
            => AsyncInfo.Run(() =>
            {
                var list = new ContactList(this) { DisplayName = displayName };
                lock (_lists) _lists.Add(list);
                return list;
            });

        /// <summary>
        /// Every contact of every list, in the order saved.
        /// </summary>
        public IAsyncOperation<IReadOnlyList<Contact>> FindContactsAsync()
            => AsyncInfo.Run<IReadOnlyList<Contact>>(() => { lock (_lists) return _lists.SelectMany(l => l.Contacts).ToList(); });

        internal object SyncRoot => _lists;
    }

    public sealed class ContactList
    {
        private readonly ContactStore _store;
        internal readonly List<Contact> Contacts = new();

        internal ContactList(ContactStore store) => _store = store;

        public string DisplayName { get; set; } = "";

        /// <summary>
        /// Saving a contact again keeps the one entry, with its current values.
        /// </summary>
        public IAsyncAction SaveContactAsync(Contact contact)
            => AsyncInfo.Run(() => { lock (_store.SyncRoot) if (!Contacts.Contains(contact)) Contacts.Add(contact); });
    }

    /// <summary>
    /// Contact has no Id here and saving assigns none, while the platform gives each saved contact
    /// an Id that identifies it in the store.
    /// </summary>
    public sealed class Contact
    {
        public string HonorificNamePrefix { get; set; } = "";
        public string Name { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string MiddleName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string HonorificNameSuffix { get; set; } = "";
        public string Nickname { get; set; } = "";
        public string Notes { get; set; } = "";
        public IList<ContactJobInfo> JobInfo { get; } = new List<ContactJobInfo>();
        public IList<ContactAddress> Addresses { get; } = new List<ContactAddress>();
        public IList<ContactPhone> Phones { get; } = new List<ContactPhone>();
        public IList<ContactEmail> Emails { get; } = new List<ContactEmail>();
        public IList<ContactWebsite> Websites { get; } = new List<ContactWebsite>();
        public IList<ContactDate> ImportantDates { get; } = new List<ContactDate>();
        public IList<ContactSignificantOther> SignificantOthers { get; } = new List<ContactSignificantOther>();
        public IRandomAccessStreamReference SourceDisplayPicture { get; set; }
    }

    public sealed class ContactJobInfo
    {
        public string CompanyName { get; set; } = "";
        public string Department { get; set; } = "";
        public string Title { get; set; } = "";
    }

    public sealed class ContactAddress
    {
        public string Description { get; set; } = "";
        public ContactAddressKind Kind { get; set; }
        public string StreetAddress { get; set; } = "";
        public string Locality { get; set; } = "";
        public string Region { get; set; } = "";
        public string PostalCode { get; set; } = "";
        public string Country { get; set; } = "";
    }

    public sealed class ContactPhone
    {
        public string Description { get; set; } = "";
        public ContactPhoneKind Kind { get; set; }
        public string Number { get; set; } = "";
    }

    public sealed class ContactEmail
    {
        public string Description { get; set; } = "";
        public ContactEmailKind Kind { get; set; }
        public string Address { get; set; } = "";
    }

    public sealed class ContactWebsite
    {
        public string Description { get; set; } = "";
        public string RawValue { get; set; } = "";
    }

    public sealed class ContactDate
    {
        public string Description { get; set; } = "";
        public ContactDateKind Kind { get; set; }
        public int? Year { get; set; }
        public uint? Month { get; set; }
        public uint? Day { get; set; }
    }

    public sealed class ContactSignificantOther
    {
        public string Description { get; set; } = "";
        public ContactRelationship Relationship { get; set; }
        public string Name { get; set; } = "";
    }

    // The values are the platform's.
    public enum ContactAddressKind { Home = 0, Work = 1, Other = 2 }

    public enum ContactPhoneKind { Home = 0, Mobile = 1, Work = 2, Other = 3, Pager = 4, BusinessFax = 5, HomeFax = 6, Company = 7, Assistant = 8, Radio = 9 }

    public enum ContactEmailKind { Personal = 0, Work = 1, Other = 2 }

    public enum ContactDateKind { Birthday = 0, Anniversary = 1, Other = 2 }

    public enum ContactRelationship { Other = 0, Spouse = 1, Partner = 2, Sibling = 3, Parent = 4, Child = 5 }
}
