/*
 * Gathers one user's browser bookmarks from Internet Explorer favorites, Edge, Chrome, Safari and
 * Firefox into a single Safari-shaped plist tree, and offers it as one archive file through
 * IBackingObject. The constructor does all the work. It builds an untitled root holding a
 * "BookmarksBar" list, keeps that list's Children as _bookmarkList, and then has each browser
 * reader append to it. After that it serializes the root once into _files. The readers share only
 * _bookmarkList and nest folders by recursing into the Children list of each new folder node, so
 * the tree is complete before serialization and PopulateFiles has nothing left to do.
 */
using SMNativeLib;
using SystemMigration.Core.Archives;
using SystemMigration.Core.Resources;
using DrasaZa;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;
using File = SystemMigration.Core.Archives.File;

namespace SystemMigration.Core
{
    public class Bookmarks : IBackingObject
    {
        #region static

        /// <summary>
        /// Matches lowercased process names exactly against four browser names, so a name with any
        /// prefix or suffix is not counted. Distinct collapses the many processes one browser can
        /// run (for example several chrome processes) into a single localized entry.
        /// </summary>
        public static List<string> CriticalConflicts()
        {
            List<string> conflictingApplications = new List<string>();
            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                string processName = process.ProcessName.ToLower();
                if (processName.Equals("firefox"))
                {
                    conflictingApplications.Add(Localizable.FIREFOX);
                }
                else if (processName.Equals("safari"))
                {
                    conflictingApplications.Add(Localizable.SAFARI);
                }
                else if (processName.Equals("msedge"))
                {
                    conflictingApplications.Add(Localizable.EDGE);
                }
                else if (processName.Equals("chrome"))
                {
                    conflictingApplications.Add(Localizable.CHROME);
                }
            }
            return conflictingApplications.Distinct().ToList();
        }
        #endregion

        public Bookmarks(string username, string sid)
        {
            string userHome = UserProfile._HomeDirectoryForUser(username, sid);

            string[] components = ["bookmarks"];
            string bookmarksArchiveUrl = File.EncodedArchiveURLString(username, components);

            // RootURL is the archive location of the user's bookmarks folder; the Safari.plist
            // file added at the end of the constructor is written under the same path components.
            _attributes = new Dictionary<string, object>
            {
                ["RootURL"] = bookmarksArchiveUrl
            };

            // Safari
            var root = CreateBookmarkNode(BookmarkDictionaryType.List, string.Empty);
            // The tree mirrors the Safari plist layout that AddSafariBookmarks reads back: an
            // untitled list at the root whose child is a list titled "BookmarksBar".
            var bookmarksBar = CreateBookmarkNode(BookmarkDictionaryType.List, "BookmarksBar");
            AddChildNode(bookmarksBar, root);
            // _bookmarkList is the very Children list inside bookmarksBar, not a copy, so
            // everything the readers append lands in the tree under root; it must be assigned
            // before any Add call runs.
            _bookmarkList = GetChildren(bookmarksBar);

            // Sources are appended in this order (IE, Edge, Chrome, Safari, Firefox) into one flat
            // bar; the same bookmark found in two browsers appears twice.
            AddInternetExplorerBookmarks(username, sid);

            AddEdgeBookmarks(userHome);
            AddChromeBookmarks(userHome);
            AddSafariBookmarks(userHome);
            AddFirefoxBookmarks(username, userHome);

            // This moves the safari bookmarks to 'Archive::[user]/bookmarks/Safari.plist'
            _files.AddLast(new PlistFile(PListSerialization.SerializeToBytes(root), File.EncodedArchiveURLString(username, components, "Safari.plist")));
        }

        /// <summary>
        /// Reads the Favorites path from the user's own hive under HKEY_USERS\sid; if that key
        /// cannot be opened, IE favorites are skipped. DoNotExpandEnvironmentNames keeps
        /// %USERPROFILE% literal so it can be replaced with the migrated user's home; expanding it
        /// directly would use the profile of the account running this process.
        /// </summary>
        private void AddInternetExplorerBookmarks(string shortname, string sid)
        {
            // sigh, a registry check
            var userShellFoldersKey = Registry.Users.OpenSubKey($@"{sid}\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders", false);
            if (userShellFoldersKey != null)
            {
                // The default is used when the Favorites value is absent from the key.
                string location = (string)userShellFoldersKey.GetValue("Favorites", @"%USERPROFILE%\Favorites", RegistryValueOptions.DoNotExpandEnvironmentNames);
                string homeDirectory = UserProfile._HomeDirectoryForUser(shortname, sid);
                location = location.Replace("%USERPROFILE%", homeDirectory);
                // Any variables left after the %USERPROFILE% replacement are expanded from this
                // process's environment.
                location = Environment.ExpandEnvironmentVariables(location);
                AddInternetExplorerBookmarks(location, _bookmarkList);
            }
        }

        /// <summary>
        /// Walks a favorites folder recursively: .url files at this level become leaf nodes first,
        /// then each subfolder becomes a list node filled by a recursive call. A missing or
        /// access-denied folder is logged and contributes nothing.
        /// </summary>
        private void AddInternetExplorerBookmarks(string path, List<object> bookmarks)
        {
            if (!Directory.Exists(path))
            {
                Logging.Log($@"IE Bookmarks: skipping directory '{path}'; it does not exist");
                return;
            }

            string[] bookmarkFiles;
            try
            {
                bookmarkFiles = Directory.GetFiles(path, "*.url");
            }
            catch (UnauthorizedAccessException)
            {
                Logging.Log($@"IE Bookmarks: skipping directory '{path}'; access denied");
                return;
            }

            foreach (string bookmarkFile in bookmarkFiles)
            {
                ParseURLFile(bookmarkFile, bookmarks);
            }

            string[] children = Directory.GetDirectories(path);
            foreach (string child in children)
            {
                // The folder title is the last path segment, e.g. "C:\Users\a\Favorites\News"
                // gives "News".
                string title = child.Substring(child.LastIndexOf('\\') + 1);
                var node = CreateBookmarkNode(BookmarkDictionaryType.List, title);
                var nodeChildren = GetChildren(node);
                // List nodes always get a Children list from CreateBookmarkNode, so this check
                // only matters if node creation changes.
                if (nodeChildren != null)
                {
                    AddInternetExplorerBookmarks(child, nodeChildren);
                }
                // The folder is added after its contents are gathered and is kept even when it
                // ends up empty.
                bookmarks.Add(node);
            }
        }

        /// <summary>
        /// Edge and Chrome share the Chromium profile layout, so both resolve to a base folder and
        /// hand off to AddChromiumBookmarks.
        /// </summary>
        void AddEdgeBookmarks(string basepath)
        {
            string path = basepath + SystemProfile.AppSupportDirectoryForPlatform() + @"\Microsoft\Edge";
            AddChromiumBookmarks(path);
        }

        void AddChromeBookmarks(string basepath)
        {
            string path = basepath + SystemProfile.AppSupportDirectoryForPlatform() + @"\Google\Chrome";
            AddChromiumBookmarks(path);
        }

        private void AddChromiumBookmarks(string basePath)
        {
            // Only the Default profile's Bookmarks file is read; other Chromium profiles are not
            // visited.
            string path = basePath + @"\User Data\Default\Bookmarks";
            if (!System.IO.File.Exists(path))
            {
                return;
            }

            var content = System.IO.File.ReadAllText(path);
            // A malformed Bookmarks file makes JsonDocument.Parse throw JsonException, which
            // nothing in this class catches, so it leaves the constructor.
            var document = JsonDocument.Parse(content);

            if (!document.RootElement.TryGetProperty("roots", out JsonElement roots))
            {
                return;
            }

            // Only the bookmark_bar and other roots are read, and both are appended straight into
            // the bar, so "other" entries follow bar entries without a wrapping folder.
            if (roots.TryGetProperty("bookmark_bar", out JsonElement bookmarkBar))
            {
                AddChromiumBookmarks(bookmarkBar, _bookmarkList);
            }
            if (roots.TryGetProperty("other", out JsonElement other))
            {
                AddChromiumBookmarks(other, _bookmarkList);
            }
        }

        /// <summary>
        /// Depth-first copy of a Chromium node's "children" array: "url" entries become leaves,
        /// "folder" entries become list nodes filled recursively, and any other type is ignored.
        /// </summary>
        private void AddChromiumBookmarks(JsonElement container, List<object> bookmarks)
        {
            if (!container.TryGetProperty("children", out JsonElement children))
            {
                return;
            }

            // enumerate children and if they are a bookmark or folder
            foreach (JsonElement child in children.EnumerateArray())
            {
                // GetProperty throws KeyNotFoundException when an entry lacks "type" or "name",
                // which stops the whole Chromium import.
                string type = child.GetProperty("type").GetString();
                string name = child.GetProperty("name").GetString();

                if (type == "url")
                {
                    // bookmark
                    string url = child.GetProperty("url").GetString();
                    bookmarks.Add(CreateBookmarkNode(BookmarkDictionaryType.Url, name, url));
                }
                else if (type == "folder")
                {
                    var node = CreateBookmarkNode(BookmarkDictionaryType.List, name);
                    bookmarks.Add(node);
                    // The folder node is added before its children are filled; its Children list
                    // is filled in place by reference, so the order does not change the result.
                    AddChromiumBookmarks(child, GetChildren(node));
                }
            }
        }

        /// <summary>
        /// Reads Safari for Windows' Bookmarks.plist from the shared application support folder and
        /// copies only the children of its BookmarksBar list; other top-level Safari folders are
        /// not imported.
        /// </summary>
        private void AddSafariBookmarks(string basepath)
        {
            string sharedSupport = SystemProfile.AppSupportDirectoryForPlatform(true);
            string bookmarksPath = basepath + sharedSupport + @"\Apple Computer\Safari\Bookmarks.plist";
            if (!System.IO.File.Exists(bookmarksPath))
            {
                return;
            }

            byte[] bookmarksData = System.IO.File.ReadAllBytes(bookmarksPath);
            var bookmarksRoot = (Dictionary<object, object>)PListDeserialization.Deserialize(bookmarksData);
            var children = GetChildren(bookmarksRoot);
            // First throws InvalidOperationException if no top-level entry is titled
            // "BookmarksBar", and the Cast throws if a top-level child is not a dictionary.
            var bookmarksBar = children.Cast<Dictionary<object, object>>().First(m => (string)m["Title"] == "BookmarksBar");
            var bookmarkChildren = GetChildren(bookmarksBar);
            foreach (var child in bookmarkChildren)
            {
                // Safari's own node dictionaries are added as they are, since they already have
                // the shape this tree uses.
                _bookmarkList.Add(child);
            }
        }

        /// <summary>
        /// Turns one .url shortcut into a leaf whose title is the file name without extension, e.g.
        /// "C:\Fav\News.url" gives lastBackslash 6 and lastDot 11, so Substring(7, 4) is "News".
        /// </summary>
        private void ParseURLFile(string filePath, List<object> bookmarks)
        {
            using var streamReader = new StreamReader(filePath);

            string line;

            string url = null;
            string title = null;

            int lastBackslash = filePath.LastIndexOf('\\');
            int lastDot = filePath.LastIndexOf('.');
            title = filePath.Substring(lastBackslash + 1, lastDot - (lastBackslash + 1));

            // A URL key always wins: it overwrites an earlier BASEURL, and a later BASEURL is
            // ignored because url is already set. BASEURL is only a fallback, and with neither key
            // the leaf gets a null URL. Keys are matched case-sensitively.
            while ((line = streamReader.ReadLine()) != null)
            {
                string key = null;
                string value = null;
                LineAsKVPair(line, ref key, ref value);
                if (key.Equals("BASEURL") && null == url)
                {
                    url = value;
                }
                if (key.Equals("URL"))
                {
                    url = value; //overwrite the base url

                }
            }
            bookmarks.Add(CreateBookmarkNode(BookmarkDictionaryType.Url, title, url));
        }

        /// <summary>
        /// Splits at the first '=', so a value may itself contain '=' (as query strings do). Lines
        /// without '=', such as the "[InternetShortcut]" header, yield empty key and value, which
        /// match no key above. Only the whole line is trimmed, so "URL = x" gives the key "URL ".
        /// </summary>
        static void LineAsKVPair(string line, ref string key, ref string value)
        {
            line = line.Trim();
            if (!line.Contains('='))
            {
                key = "";
                value = "";
            }
            else
            {
                key = line.Substring(0, line.IndexOf('='));
                value = line.Substring(line.IndexOf('=') + 1);
            }
        }

        /// <summary>
        /// List nodes carry Children, Title and the WebBookmarkTypeList marker; leaves carry
        /// URIDictionary, URLString and WebBookmarkTypeLeaf. These are the keys of the Safari plist
        /// layout that the serializer writes.
        /// </summary>
        private static Dictionary<object, object> CreateBookmarkNode(BookmarkDictionaryType type, string title = null, string url = null)
        {
            Dictionary<object, object> dict = [];

            switch (type)
            {
                case BookmarkDictionaryType.List:
                    dict.Add("Children", new List<object>());
                    dict.Add("Title", title);
                    dict.Add("WebBookmarkType", "WebBookmarkTypeList");
                    break;
                case BookmarkDictionaryType.Url:
                    // A leaf's title goes inside URIDictionary under lowercase "title", not under
                    // the top-level "Title" used by lists, and leaves get no Children.
                    var urlDictionary = new Dictionary<string, object>();
                    dict.Add("URIDictionary", urlDictionary);
                    urlDictionary.Add("title", title);
                    dict.Add("WebBookmarkType", "WebBookmarkTypeLeaf");
                    dict.Add("URLString", url);
                    break;
            }

            return dict;
        }

        /// <summary>
        /// Returns null for leaves or any dictionary without a Children entry, and throws
        /// InvalidCastException if Children holds something other than List&lt;object&gt;.
        /// </summary>
        private static List<object> GetChildren(Dictionary<object, object> dictionary)
        {
            if (dictionary.TryGetValue("Children", out var value))
            {
                return (List<object>)value;
            }
            return null;
        }

        // container
        private static void AddChildNode(Dictionary<object, object> child, Dictionary<object, object> root)
        {
            var children = GetChildren(root);
            children?.Add(child);
        }

        public enum FirefoxBookmarkRowType
        {
            Bookmark,
            Folder
        }

        private class FirefoxBookmarkRow
        {
            public FirefoxBookmarkRowType Type { get; }
            public string Title { get; }
            public string Url { get; }
            public string Guid { get; }

            private FirefoxBookmarkRow(long type, string title, string url, string guid)
            {
                // The query reads only types 1 and 2, so separators (3) are not taken as
                // bookmarks.
                if (type == 1)
                {
                    Type = FirefoxBookmarkRowType.Bookmark;
                }
                else if (type == 2)
                {
                    Type = FirefoxBookmarkRowType.Folder;
                }
                Title = title;
                Url = url;
                Guid = guid;
            }

            public static FirefoxBookmarkRow FromReader(SQLiteDataReader reader)
            {
                // System.Data.SQLite returns SQLite integers as Int64, hence the long unbox; "as
                // string" turns DBNull into null, which is what folders get for url through the
                // LEFT JOIN.
                long type = (long)reader["type"];
                string title = reader["title"] as string;
                string url = reader["url"] as string;
                return new FirefoxBookmarkRow(type, title, url, reader["guid"] as string);
            }
        }

        /// <summary>
        /// Holds only RootURL, set in the constructor.
        /// </summary>
        private readonly Dictionary<string, object> _attributes;
        private readonly List<object> _bookmarkList;
        /// <summary>
        /// Holds the single Safari.plist file built at the end of the constructor.
        /// </summary>
        private readonly LinkedList<File> _files = new LinkedList<File>();

        #region IBackingObject

        public Dictionary<string, object> Attributes()
        {
            return _attributes;
        }

        public LinkedList<File> Files()
        {
            return _files;
        }

        /// <summary>
        /// The file list is already complete after construction, so there is nothing to populate
        /// and cancel is ignored.
        /// </summary>
        public void PopulateFiles(ref bool cancel)
        {
            return;
        }

        #endregion

        #region IBackingObject Clean-up

        public virtual void CleanUp()
        { }

        #endregion


        #region Firefox

        /// <summary>
        /// Reads every Firefox profile FirefoxUtil finds under the home folder, skipping profiles
        /// whose places.sqlite is missing or zero-length; an empty SQLite file has no moz_bookmarks
        /// table, so the query would fail.
        /// </summary>
        private void AddFirefoxBookmarks(string shortname, string homeFolder)
        {
            List<FirefoxProfile> profiles = FirefoxUtil.GetProfiles(homeFolder).ToList();

            Logging.Log($"Found {profiles.Count} Firefox profiles for {shortname}");

            foreach (FirefoxProfile profile in profiles)
            {
                string dbPath = $"{profile.Path}\\places.sqlite";
                if (!System.IO.File.Exists(dbPath))
                {
                    continue;
                }

                var info = new System.IO.FileInfo(dbPath);
                if (info.Length == 0)
                {
                    continue;
                }

                AddFirefoxBookmarksForProfile(dbPath);
            }
        }

        /// <summary>
        /// Selects the direct bookmarks and folders under the folder whose guid is $parent. The
        /// LEFT JOIN keeps folders, which have no moz_places row and so a null url.
        /// </summary>
        private const string FirefoxQuery = @"
            SELECT b.type, b.title, pl.url, b.guid
            FROM moz_bookmarks b 
            JOIN moz_bookmarks p ON p.id = b.parent 
            LEFT JOIN moz_places pl ON pl.id = b.fk
            WHERE p.guid = $parent AND b.type IN (1, 2)";

        /// <summary>
        /// Each built-in root is read in turn (menu, toolbar, unfiled) and its contents go straight
        /// into the bar without a folder per root.
        /// </summary>
        private void AddFirefoxBookmarksForProfile(string dbPath)
        {
            using (var connection = new SQLiteConnection($"Data Source={dbPath}"))
            {
                connection.Open();

                // These are Firefox's built-in root folder guids; mobile bookmarks and other
                // roots are not read.
                string[] parents = ["menu________", "toolbar_____", "unfiled_____"];
                foreach (string parent in parents)
                {
                    AddFirefoxBookmarks(connection, parent, _bookmarkList);
                }
            }
        }

        /// <summary>
        /// Depth-first: a folder row's guid becomes the parent for the next query, so each nesting
        /// level runs one more query on the same open connection.
        /// </summary>
        private static void AddFirefoxBookmarks(SQLiteConnection connection, string parent, List<object> bookmarks)
        {
            foreach (var row in QueryFirefoxBookmarks(connection, parent))
            {
                if (row.Type == FirefoxBookmarkRowType.Bookmark)
                {
                    bookmarks.Add(CreateBookmarkNode(BookmarkDictionaryType.Url, row.Title, row.Url));
                }
                else if (row.Type == FirefoxBookmarkRowType.Folder)
                {
                    var node = CreateBookmarkNode(BookmarkDictionaryType.List, row.Title);
                    bookmarks.Add(node);
                    AddFirefoxBookmarks(connection, row.Guid, GetChildren(node));
                }
            }
        }

        /// <summary>
        /// As an iterator, the command and reader stay open until the caller finishes enumerating,
        /// so nested queries from AddFirefoxBookmarks run while the outer reader is still open.
        /// </summary>
        private static IEnumerable<FirefoxBookmarkRow> QueryFirefoxBookmarks(SQLiteConnection connection, string parent)
        {
            using (var cmd = new SQLiteCommand(FirefoxQuery, connection))
            {
                // The name "parent" binds to the $parent placeholder in FirefoxQuery.
                cmd.Parameters.AddWithValue("parent", parent);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return FirefoxBookmarkRow.FromReader(reader);
                    }
                }
            }
        }
        #endregion
    }
}
