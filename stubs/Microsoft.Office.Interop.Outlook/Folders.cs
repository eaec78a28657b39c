// Stands in for the Outlook object model's folders and item collections (MAPIFolder, Folder, Folders,
// Items), held in memory.
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
    public class MAPIFolder
    {
        private readonly MAPIFolder _parent;

        internal MAPIFolder(string name, OlItemType defaultItemType, MAPIFolder parent)
        {
            Name = name;
            DefaultItemType = defaultItemType;
            _parent = parent;
            Folders = new Folders(this);
            Items = new Items();
        }

        public string Name { get; set; }

        /// <summary>
        /// "\\store\folder\subfolder", the store's root being "\\store".
        /// </summary>
        public string FolderPath => _parent == null ? @"\\" + Name : _parent.FolderPath + @"\" + Name;

        public OlItemType DefaultItemType { get; }
        public Folders Folders { get; }
        public Items Items { get; }
        public PropertyAccessor PropertyAccessor { get; } = new();
    }

    public class Folder : MAPIFolder
    {
        internal Folder(string name, OlItemType defaultItemType, MAPIFolder parent)
            : base(name, defaultItemType, parent)
        {
        }
    }

    public class Folders : IEnumerable
    {
        private readonly MAPIFolder _parent;
        private readonly List<Folder> _folders = new();

        internal Folders(MAPIFolder parent) => _parent = parent;

        /// <summary>
        /// The new folder holds the same kind of items as its parent.
        /// </summary>
        public Folder Add(string Name) => Add(Name, _parent.DefaultItemType);

        internal Folder Add(string name, OlItemType defaultItemType)
        {
            var folder = new Folder(name, defaultItemType, _parent);
            // Names may repeat here; Outlook's Folders.Add raises an error when the parent already
            // holds a folder of that name.
            lock (_folders) _folders.Add(folder);
            return folder;
        }

        public IEnumerator GetEnumerator()
        {
            lock (_folders) return _folders.ToList().GetEnumerator();
        }
    }

    public class Items : IEnumerable
    {
        private readonly List<object> _items = new();

        internal Items()
        {
        }

        public int Count
        {
            get { lock (_items) return _items.Count; }
        }

        /// <summary>
        /// Creates an item of the given type in this folder.
        /// </summary>
        public object Add(OlItemType Type)
        {
            object item = Type switch
            {
                OlItemType.olMailItem => new MailItem(),
                OlItemType.olAppointmentItem => new AppointmentItem(),
                OlItemType.olContactItem => new ContactItem(),
                _ => new TaskItem(),
            };
            // The item is in the folder at once; in Outlook an item from Items.Add is stored in
            // the folder only when it is saved.
            lock (_items) _items.Add(item);
            return item;
        }

        public IEnumerator GetEnumerator()
        {
            lock (_items) return _items.ToList().GetEnumerator();
        }
    }
}
