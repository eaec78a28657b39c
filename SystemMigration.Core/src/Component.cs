/*
 * Models one migratable unit: a typed media library, a folder grouping, or a whole other disk.
 * Each unit keeps an ordered list of archive files, a running byte total, and optional
 * subcomponents, and it serializes to a dictionary with id, type, size and a few optional keys.
 * The type string drives display names, the whitelist or blacklist extension check in CanAddFile,
 * and whether the sparse iTunes pass runs. IDs come from a static counter shared by every
 * constructor. The sparse iTunes pass adds library tracks stored outside the component's base path
 * and writes a plist mapping each track's persistent ID to its archive path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DrasaZa;
using System.IO;
using System.Text.Json;
using SystemMigration.Analytics;
using SystemMigration.Core.Archives;
using SystemMigration.Core.MediaLibraries;
using SystemMigration.Core.Resources;
using File = SystemMigration.Core.Archives.File;

namespace SystemMigration.Core
{
    public class Component
    {
        /// <summary>
        /// Reports iTunes as a conflict once for each running process named "itunes"; unlike the
        /// browser check in Bookmarks, repeats are not removed.
        /// </summary>
        public static List<String> CriticalConflicts()
        {
            List<String> liveProcessesWithCriticalState = new List<String>();

            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                String processName = process.ProcessName.ToLower();
                if (processName.Equals("itunes"))
                {
                    liveProcessesWithCriticalState.Add(Localizable.ITUNES);
                }
            }
            return liveProcessesWithCriticalState;
        }
        /// <summary>
        /// Shared by all three constructors, so IDs increase in construction order across every
        /// component in the process, starting at 0.
        /// </summary>
        private static int sComponentID = 0;

        /// <summary>
        /// When true, CanAddFile accepts only extensions listed for this component's type; when
        /// false, it accepts anything not listed under BlacklistedTypes.
        /// </summary>
        protected bool _isWhiteList = false;

        private readonly string _type;
        protected int _componentID;
        readonly private string _displayName;

        readonly private string _driveLetter;
        private string _driveName;
        protected LinkedList<File> _orderedFiles;
        protected ulong _filesSize;
        private bool _isContainer;
        protected List<Component> _subcomponents;
        /// <summary>
        /// Names of clients whose files were left out; it stays null until the first skipped file,
        /// so DictionaryRepresentation writes the key only when something was skipped.
        /// </summary>
        private List<String> _abandonedSparseFileClients;

        /// <summary>
        /// Leaves _isWhiteList false and _displayName null, so a component built this way uses the
        /// blacklist check and, for an unmapped type, Name returns null unless a subclass overrides
        /// it.
        /// </summary>
        protected Component(string basePath)
        {
            BasePath = basePath;
            _orderedFiles = new LinkedList<File>();
            _filesSize = 0;
            _type = "Component";
            _componentID = sComponentID++;
        }

        public Component(String mediaType, String basePath, bool isWhiteList)
        {
            BasePath = basePath;
            _orderedFiles = new LinkedList<File>();
            _filesSize = 0;
            _isWhiteList = isWhiteList;
            _type = mediaType;
            _componentID = sComponentID++;
            // Only FolderGrouping gets a display name, the last path segment, e.g.
            // "D:\Projects\Alpha" gives "Alpha".
            if (mediaType.Equals("FolderGrouping"))
            {
                _displayName = Path.GetFileName(basePath);
            }

        }

        /// <summary>
        /// Whole-disk component: its size comes from the caller instead of from added files, and
        /// BasePath is the drive root, e.g. "E:" gives "E:\" and a display name of "Backup (E:)".
        /// </summary>
        public Component(String driveLetter, String driveName, UInt64 size)
        {
            _driveLetter = driveLetter;
            // A null or empty volume label becomes the localized no-name text so the display name
            // is never blank.
            if (driveName == null || driveName.Length == 0)
            {
                driveName = Localizable.NO_NAME;
            }
            _driveName = driveName;
            _displayName = driveName + " (" + driveLetter + ")";
            BasePath = driveLetter + "\\";
            _filesSize = size;
            _type = "OtherDisk";
            _componentID = sComponentID++;
        }

        public void SetIsContainer(bool container)
        {
            _isContainer = container;
        }

        public List<Component> Subcomponents()
        {
            return _subcomponents;
        }
        /// <summary>
        /// The list is created lazily, so Subcomponents returns null until the first add.
        /// </summary>
        public void AddSubcomponent(Component component)
        {
            if (_subcomponents == null)
            {
                _subcomponents = new List<Component>();
            }
            _subcomponents.Add(component);
        }

        public int ID => _componentID; public String BasePath { get; private set; }
        public bool IsWholeDisk => _type.Equals("OtherDisk");
        public IEnumerable<File> OrderedFiles => _orderedFiles;

        #region Populate More ...
        /// <summary>
        /// The base class does no scanning and just returns the size gathered so far (or the disk
        /// size for a whole-disk component); subclasses override this to fill files.
        /// </summary>
        public virtual ulong Populate(ref bool cancel)
        {
            return _filesSize;
        }

        /// <summary>
        /// The media types plist maps each type name, and BlacklistedTypes, to a dictionary keyed
        /// by lowercase extension. A whitelisted component whose type has no entry throws
        /// KeyNotFoundException from the types lookup.
        /// </summary>
        public virtual bool CanAddFile(string path)
        {
            string extension = Strings.LastComponentWithDelimiter(path, ".").ToLower();
            Dictionary<string, object> types = MediaTypesDictionary();
            bool canAdd = false;

            // if this component is a whitelist
            if (_isWhiteList)
            {
                // if it contains the extension
                var dictionary = (Dictionary<string, object>)types[_type];
                canAdd = dictionary.ContainsKey(extension) == true;
            }
            else
            {
                // if it does not contain the blacklisted extension
                var dictionary = (Dictionary<string, object>)types["BlacklistedTypes"];
                canAdd = dictionary.ContainsKey(extension) == false;
            }

            return canAdd;
        }

        /// <summary>
        /// Any exception from building the file or reading its size is logged and swallowed, so a
        /// failing path is simply left out.
        /// </summary>
        public void AddFile(String file)
        {
            try
            {
                File opfile = FileSystemFile.FileForOnDiskFile(file);
                if (opfile != null)
                {
                    // The size is read before the file is listed, so a failure is logged and the
                    // file is left out of both.
                    _filesSize += (UInt64)opfile.GetFileSize();
                    _orderedFiles.AddLast(opfile);
                }
            }
            catch
            {
                Logging.Log("Exception adding file '{0}'", file);
            }
        }

        /// <summary>
        /// Unlike AddFile, nothing is caught here, and the file is listed before its size is read,
        /// so an exception from GetFileSize reaches the caller with the file already in the list.
        /// </summary>
        public void AddSMFile(File file)
        {
            _orderedFiles.AddLast(file);
            _filesSize += (UInt64)file.GetFileSize();
        }

        /// <summary>
        /// Known types map to localized names, a whole disk returns its drive letter, and any other
        /// type falls back to _displayName, which is set only for FolderGrouping and whole disks.
        /// </summary>
        public virtual String Name()
        {
            if (_type.Equals("Documents"))
            {
                return Localizable.DOCUMENTS;
            }
            if (_type.Equals("Music"))
            {
                return Localizable.MUSIC;
            }
            if (_type.Equals("Pictures"))
            {
                return Localizable.PICTURES;
            }
            if (_type.Equals("Movies"))
            {
                return Localizable.MOVIES;
            }
            if (_type.Equals("Desktop"))
            {
                return Localizable.DESKTOP;
            }
            if (_type.Equals("Downloads"))
            {
                return Localizable.DOWNLOADS;
            }
            if (_type.Equals("MailAccount"))
            {
                return Localizable.MAIL_ACCOUNT;
            }
            if (_type.Equals("MailAccounts"))
            {
                return Localizable.MAIL_ACCOUNTS;
            }
            if (_type.Equals("Bookmarks"))
            {
                return Localizable.BOOKMARKS;
            }
            if (_type.Equals("CalendarSets"))
            {
                return Localizable.CALENDAR_SETS;
            }
            if (_type.Equals("CalendarSet"))
            {
                return Localizable.CALENDAR_SET;
            }
            if (_type.Equals("UserSettings"))
            {
                return Localizable.SETTINGS;
            }
            if (_type.Equals("UsersShared"))
            {
                return Localizable.SHARED_FILES;
            }
            if (_type.Equals("OtherFiles"))
            {
                return Localizable.OTHER_FILES;
            }
            if (_type.Equals("OtherDisk"))
            {
                return _driveLetter;
            }
            if (_type.Equals("ContainerComponent"))
            {
                return "Container Component";
            }
            return _displayName;
        }

        public virtual String Type()
        {
            return _type;
        }

        /// <summary>
        /// Only Music components do the sparse pass, and only when an owner is given, because the
        /// owner name is needed to build the archive URL of the output plist.
        /// </summary>
        public virtual void AddSparseFiles(String ownerShortname, ref List<String> lowerValidDiskDrives, ref bool cancel)
        {
            if (ownerShortname == null)
            {
                return;
            }
            if (_type.Equals("Music"))
            {
                AddSparseITunesFiles(ownerShortname, ref lowerValidDiskDrives, ref cancel);
            }
        }

        /// <summary>
        /// Recurses into subcomponents. Optional keys are written only when meaningful: name when
        /// set, subcomponents when non-empty, isContainer only when true, and
        /// abandonedSparseFileClients when anything was skipped.
        /// </summary>
        public virtual Dictionary<String, Object> DictionaryRepresentation()
        {
            Dictionary<String, Object> dictionary = new() { { "id", _componentID }, { "type", Type() }, { "size", _filesSize } };
            if (_displayName != null)
            {
                dictionary["name"] = _displayName;
            }
            if (_subcomponents != null && _subcomponents.Count > 0)
            {
                List<Object> subcomponents = new List<Object>();
                foreach (Component subcomponent in _subcomponents)
                {
                    subcomponents.Add(subcomponent.DictionaryRepresentation());
                }
                dictionary["subcomponents"] = subcomponents;
            }
            if (_isContainer)
            {
                dictionary["isContainer"] = _isContainer;
            }
            if (_abandonedSparseFileClients != null)
            {
                dictionary["abandonedSparseFileClients"] = _abandonedSparseFileClients;
            }
            return dictionary;
        }
        #endregion

        #region Overrides
        public override string ToString()
        {
            return @" " + Name() + @" Library";
        }
        #endregion

        #region Class-local
        /// <summary>
        /// Parsed once from the embedded resource on first use and then shared by every component.
        /// </summary>
        static private Dictionary<String, Object> sMediaTypesDictionary = null;
        static private Dictionary<String, Object> MediaTypesDictionary()
        {
            if (sMediaTypesDictionary == null)
            {
                sMediaTypesDictionary = (Dictionary<String, Object>)PListDeserialization.DeserializeXML(MediaLibraries.Resources.MediaTypes);
            }
            return sMediaTypesDictionary;
        }
        #endregion

        #region Sparse iTunes
        /// <summary>
        /// Reads iTunes Music Library.xml under BasePath\iTunes and looks at each track's Location.
        /// Tracks that exist on disk on a listed drive but lie outside the iTunes folder are mapped
        /// by persistent ID to their archive path. Tracks that lie outside BasePath are also added
        /// to this component's files.
        /// </summary>
        private void AddSparseITunesFiles(String ownerShortname, ref List<String> lowerValidDiskDrives, ref bool cancel)
        {
            String itunesLocation = BasePath + @"\iTunes";
            String libraryPath = itunesLocation + @"\iTunes Music Library.xml";
            int addedFiles = 0;
            Dictionary<String, String> archivePaths = [];
            // With no library file the method returns before writing SparseiTunes.plist, so no
            // plist is added.
            if (!System.IO.File.Exists(libraryPath))
            {
                Logging.Log("No iTunes library found at {0}", libraryPath);
                return;
            }

            try
            {
                byte[] libraryData = System.IO.File.ReadAllBytes(libraryPath);
                var libraryDictionary = (Dictionary<String, Object>)PListDeserialization.Deserialize(libraryData);
                var tracks = (Dictionary<String, Object>)libraryDictionary["Tracks"];
                foreach (var kvp in tracks)
                {
                    if (cancel)
                    {
                        // Cancelling returns straight away and also skips writing the plist.
                        return;
                    }

                    try
                    {
                        var track = (Dictionary<String, Object>)kvp.Value;
                        String location = (String)track["Location"];
                        String id = (String)track["Persistent ID"];
                        var filePathUri = new Uri(location);
                        String localPath = filePathUri.LocalPath;
                        // Strips a leading host from the UNC form that Uri gives for file URLs
                        // with a host. For a LocalPath like "\\localhost\C:\Music\a.mp3", the host
                        // is at index 2 and the substring from 2+9+1=12 is "C:\Music\a.mp3"; with
                        // an empty host, IndexOf returns 0 and nothing is cut.
                        int hostIndex = localPath.IndexOf(filePathUri.Host);
                        if (hostIndex > 0)
                        {
                            localPath = localPath.Substring(hostIndex + filePathUri.Host.Length + 1);
                        }
                        if (!System.IO.File.Exists(localPath))
                        {
                            // if a file exists in iTunes that isn't on disk, it's likely that
                            // it's in the cloud and can't be migrated
                            continue;
                        }

                        int indexOfColon = localPath.IndexOf(':');
                        if (indexOfColon > 0)
                        {
                            String driveLetter = localPath.Substring(0, indexOfColon).ToLower();
                            // The drive list is expected in lowercase, since the letter is lowered
                            // before the lookup. A track on any other drive is skipped, and
                            // "iTunes" is recorded once per such track, so the list can hold
                            // repeats.
                            if (!lowerValidDiskDrives.Contains(driveLetter))
                            {
                                if (_abandonedSparseFileClients == null)
                                {
                                    _abandonedSparseFileClients = new List<String>();
                                }
                                _abandonedSparseFileClients.Add("iTunes");
                                continue;
                            }



                            File pathFile = FileSystemFile.FileForOnDiskFile(localPath);

                            // Tracks already inside the iTunes folder are not mapped; the mapping
                            // covers only tracks iTunes keeps elsewhere.
                            if (!localPath.StartsWith(itunesLocation))
                            {
                                archivePaths[id] = pathFile.GetArchivePath();
                            }

                            // A track already under BasePath is left out here, leaving it to
                            // whatever fills the component from BasePath; only files outside it
                            // are added.
                            if (!localPath.StartsWith(BasePath))
                            {
                                AddSMFile(pathFile);
                                addedFiles++;
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        Analytics.Client.SendEvents(SystemMigration.Analytics.Event.ForException(exception));
                        Logging.Log("Exception adding sparse iTunes file: {0}", exception);
                    }
                }

            }
            catch (Exception exception)
            {
                // A failure reading or parsing the library still falls through to write the plist
                // with whatever mappings were gathered, possibly none.
                Analytics.Client.SendEvents(SystemMigration.Analytics.Event.ForException(exception));
                Logging.Log("Exception adding sparse iTunes files: {0}", exception);
            }

            Logging.Log("Mapped {0} iTunes-sparse, added {1} component-sparse files for component {2}", archivePaths.Count, addedFiles, BasePath);

            byte[] plistData = PListSerialization.SerializeToBytes(archivePaths);
            // The plist lands under the owner's meta/file area in a folder named after the
            // component type, e.g. "Music/SparseiTunes.plist", and is added as an in-memory file
            // counted in the component size.
            String archiveURL = File.EncodedArchiveURLString(ownerShortname, ["meta", "file"], Type() + @"/SparseiTunes.plist");
            AddSMFile(new MemoryFile(plistData, archiveURL));
        }
        #endregion

        public virtual void CleanUpComponent()
        { }
    }
}
