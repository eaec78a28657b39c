// Stands in for the Outlook object model (Microsoft.Office.Interop.Outlook): one Outlook per process
// whose accounts, stores, folders and items live in memory, filled and read through the object model
// a Windows program uses (Folders.Add, Items.Add, item properties, PropertyAccessor.SetProperty).
using System.Collections;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public class Application
    {
        // Every Application attaches to the one running Outlook, as COM activation does.
        private static readonly NameSpace SharedSession = new();
        private static string _version = "16.0.0.0";

        public NameSpace Session => SharedSession;

        /// <summary>
        /// The installed Outlook's version; settable so a caller can stand in for an older Outlook.
        /// </summary>
        public string Version
        {
            get => _version;
            set => _version = value;
        }

        public TimeZones TimeZones { get; } = new();

        /// <summary>
        /// The data stays, as Outlook's data files outlive the process.
        /// </summary>
        public void Quit()
        {
        }
    }

    public class NameSpace
    {
        internal NameSpace()
        {
        }

        public Accounts Accounts { get; } = new();
    }

    public class Accounts : IEnumerable
    {
        private readonly List<Account> _accounts = new();

        internal Accounts()
        {
        }

        /// <summary>
        /// Stands in for setting up an account in Outlook, which the object model cannot do. The
        /// account delivers to a new store named after its address.
        /// </summary>
        public Account Add(string displayName, string smtpAddress, OlAccountType accountType)
        {
            var account = new Account(displayName, smtpAddress, accountType, new Store(smtpAddress));
            lock (_accounts) _accounts.Add(account);
            return account;
        }

        public IEnumerator GetEnumerator()
        {
            lock (_accounts) return _accounts.ToList().GetEnumerator();
        }
    }

    public class Account
    {
        internal Account(string displayName, string smtpAddress, OlAccountType accountType, Store deliveryStore)
        {
            DisplayName = displayName;
            SmtpAddress = smtpAddress;
            AccountType = accountType;
            DeliveryStore = deliveryStore;
        }

        public string DisplayName { get; }
        public string SmtpAddress { get; }
        public OlAccountType AccountType { get; }
        public Store DeliveryStore { get; }
    }

    public class Store
    {
        private readonly Folder _root;
        private readonly Dictionary<OlDefaultFolders, MAPIFolder> _defaultFolders = new();

        /// <summary>
        /// A new store holds Outlook's default folders, with the names an English Outlook gives them.
        /// </summary>
        internal Store(string displayName)
        {
            _root = new Folder(displayName, OlItemType.olMailItem, null);
            AddDefaultFolder(OlDefaultFolders.olFolderInbox, "Inbox", OlItemType.olMailItem);
            AddDefaultFolder(OlDefaultFolders.olFolderDrafts, "Drafts", OlItemType.olMailItem);
            AddDefaultFolder(OlDefaultFolders.olFolderOutbox, "Outbox", OlItemType.olMailItem);
            AddDefaultFolder(OlDefaultFolders.olFolderSentMail, "Sent Items", OlItemType.olMailItem);
            AddDefaultFolder(OlDefaultFolders.olFolderDeletedItems, "Deleted Items", OlItemType.olMailItem);
            AddDefaultFolder(OlDefaultFolders.olFolderJunk, "Junk Email", OlItemType.olMailItem);
            AddDefaultFolder(OlDefaultFolders.olFolderCalendar, "Calendar", OlItemType.olAppointmentItem);
            AddDefaultFolder(OlDefaultFolders.olFolderContacts, "Contacts", OlItemType.olContactItem);
            AddDefaultFolder(OlDefaultFolders.olFolderTasks, "Tasks", OlItemType.olTaskItem);
        }

        private void AddDefaultFolder(OlDefaultFolders kind, string name, OlItemType itemType)
            => _defaultFolders[kind] = _root.Folders.Add(name, itemType);

        public MAPIFolder GetRootFolder() => _root;

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) => _defaultFolders[FolderType];
    }

    public class TimeZones
    {
        internal TimeZones()
        {
        }

        /// <summary>
        /// The time zone with the given Windows id; an id this machine does not know throws.
        /// </summary>
        public TimeZone this[object Index] => new(TimeZoneInfo.FindSystemTimeZoneById((string)Index).Id);
    }

    public class TimeZone
    {
        internal TimeZone(string id) => ID = id;

        public string ID { get; }
    }

    public class PropertyAccessor
    {
        private const int MAPI_E_NOT_FOUND = -2147221233;
        private readonly Dictionary<string, object> _properties = new();

        internal PropertyAccessor()
        {
        }

        /// <summary>
        /// A property never set throws, as Outlook does for a property an item lacks.
        /// </summary>
        public dynamic GetProperty(string SchemaName)
            => _properties.TryGetValue(SchemaName, out var value)
                ? value
                : throw new COMException($"The property \"{SchemaName}\" is unknown or cannot be found.", MAPI_E_NOT_FOUND);

        public void SetProperty(string SchemaName, object Value) => _properties[SchemaName] = Value;
    }

    // The values are those of Outlook's type library.
    public enum OlItemType { olMailItem = 0, olAppointmentItem = 1, olContactItem = 2, olTaskItem = 3 }

    public enum OlDefaultFolders { olFolderDeletedItems = 3, olFolderOutbox = 4, olFolderSentMail = 5, olFolderInbox = 6, olFolderCalendar = 9, olFolderContacts = 10, olFolderTasks = 13, olFolderDrafts = 16, olFolderJunk = 23 }

    public enum OlAccountType { olExchange = 0, olImap = 1, olPop3 = 2 }
}
