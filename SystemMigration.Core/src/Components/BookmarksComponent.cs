/*
 * Gathers bookmarks from Internet Explorer favorites, the default Edge and Chrome profiles,
 * Safari's Bookmarks.plist and Firefox profiles into one tree of Safari-style dictionaries, then
 * wraps that tree in a plist archive file. Populate builds a root with an empty title that holds a
 * single BookmarksBar folder, and stores that folder's children list in _bookmarkList. Each Add
 * method then appends to that shared list, and nests folders by filling the Children list of a
 * node it has already added. GetSize, GetCount and GetFiles only have data after Populate, because
 * they read the fields it sets.
 */
using Microsoft.Win32;
using DrasaZa;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using SystemMigration.Services;
using File = SystemMigration.Core.Archives.File;
using PlistFile = SystemMigration.Core.Archives.PlistFile;
using Strings = SystemMigration.SharedResources.Strings;

namespace SystemMigration.Core.Components
{
    public class BookmarksComponent : Component
    {
        #region Properties

        public override string Type => "Bookmarks";
        public override string Name => Strings.BOOKMARKS;
        public override string LocalizedDescription => Strings.BOOKMARKS;

        #endregion

        #region Variables

        /// <summary>
        /// Holds the BookmarksBar folder's own children list, so appending here grows the tree
        /// under root. It is null until Populate runs.
        /// </summary>
        private List<object> _bookmarkList;
        /// <summary>
        /// Holds the plist built at the end of Populate. It is null before then, which makes
        /// GetSize return 0 and GetFiles return an empty sequence.
        /// </summary>
        private File _file;

        /// <summary>
        /// Only builds the archive paths and a log line. The IE, Edge, Chrome and Safari sources
        /// read the registry and folders of the account running the process.
        /// </summary>
        private readonly string _username;

        /// <summary>
        /// Lists the direct bookmarks (type 1) and folders (type 2) under the folder whose guid is
        /// $parent. The LEFT JOIN keeps folders, which have no moz_places row, so their url comes
        /// back as NULL.
        /// </summary>
        private const string FirefoxQuery = @"
            SELECT b.type, b.title, pl.url, b.guid
            FROM moz_bookmarks b 
            JOIN moz_bookmarks p ON p.id = b.parent 
            LEFT JOIN moz_places pl ON pl.id = b.fk
            WHERE p.guid = $parent AND b.type IN (1, 2)";

        #endregion

        #region Constructors

        public BookmarksComponent(string username)
        {
            _username = username;
        }

        #endregion

        #region Methods

        protected override bool Populate(IProfilingProgressService progressService, CancellationToken cancellationToken)
        {
            progressService.SetCurrentComponent(Name);

            // Create  the base dictionary
            Dictionary<object, object> root = CreateBookmarkNode(BookmarkDictionaryType.List, string.Empty, null);

            // Create the nest list
            Dictionary<object, object> topBar = CreateBookmarkNode(BookmarkDictionaryType.List, "BookmarksBar", null);

            // Add the bookmarks bar to the root
            AddChildNode(topBar, root);

            // Get the children
            _bookmarkList = GetChildren(topBar);

            // Each source appends to _bookmarkList in this order, so IE entries come first in the
            // bar and Firefox entries last. None of them removes duplicates, so a link found in
            // two browsers appears twice. _bookmarkList must be set before these calls.
            AddInternetExplorerBookmarks();
            AddEdgeBookmarks();
            AddChromeBookmarks();
            AddSafariBookmarks();
            AddFirefoxBookmarks();

            // save the plist
            string[] archiveComponents = new[] { "bookmarks" };
            // The plist is built from root, so it contains everything appended to _bookmarkList
            // above. The path is made from the username, the 'bookmarks' component and the file
            // name Safari.plist.
            _file = new PlistFile(root, File.EncodedArchiveURLString(_username, archiveComponents, "Safari.plist"));
            // RootUrl uses the same username and components but no file name.
            Attributes[KnownAttributes.RootUrl] = File.EncodedArchiveURLString(_username, archiveComponents);

            // Returns true when the bar has at least one direct entry. An empty folder counts,
            // because Any checks direct entries rather than leaves.
            return _bookmarkList.Any();
        }

        public override long GetSize()
        {
            return _file?.GetFileSize() ?? 0;
        }

        public override int GetCount()
        {
            return GetCount(_bookmarkList);
        }

        /// <summary>
        /// Counts only leaves and recurses into folders; folders themselves add nothing. For
        /// example, a bar holding two links and a folder with three links gives 2 + 3 = 5. Entries
        /// with any other WebBookmarkType add nothing.
        /// </summary>
        private int GetCount(List<object> nodes)
        {
            int count = 0;
            foreach (Dictionary<object, object> bookmark in nodes)
            {
                if ((string)bookmark["WebBookmarkType"] == "WebBookmarkTypeLeaf")
                {
                    count++;
                }
                else if ((string)bookmark["WebBookmarkType"] == "WebBookmarkTypeList")
                {
                    count += GetCount(GetChildren(bookmark));
                }
            }

            return count;
        }

        public override IEnumerable<File> GetFiles()
        {
            return _file == null ? Enumerable.Empty<File>() : new[] { _file };
        }

        #endregion

        #region Helpers

        #region Add bookmarks

        /// <summary>
        /// Finds the Favorites folder through the current user's User Shell Folders registry key.
        /// The value is read unexpanded and falls back to %USERPROFILE%\Favorites when it is
        /// absent. Nothing is added when the key cannot be opened.
        /// </summary>
        private void AddInternetExplorerBookmarks()
        {
            RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser?.OpenSubKey(
                "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\User Shell Folders");
            if (regKey is not null)
            {
                string path = (string)regKey.GetValue("Favorites", @"%USERPROFILE%\Favorites",
                    RegistryValueOptions.DoNotExpandEnvironmentNames);
                string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Replaces %USERPROFILE% with the profile path first. ExpandEnvironmentVariables
                // then expands any other variables.
                path = path.Replace("%USERPROFILE%", userProfile);
                path = Environment.ExpandEnvironmentVariables(path);
                AddInternetExplorerBookmarks(path, _bookmarkList);
            }
        }

        // recurse over bookmarks and folders
        private void AddInternetExplorerBookmarks(string path, List<object> bookmarks)
        {
            // A missing or unreadable directory is logged and skipped. The caller's folder node
            // for it stays in the tree but is empty.
            if (!Directory.Exists(path))
            {
                Logging.Log("IE Bookmarks: skipping directory '" + path + "'; it does not exist");
                return;
            }
            string[] files;
            try
            {
                files = Directory.GetFiles(path, "*.url");
            }
            catch (UnauthorizedAccessException)
            {
                Logging.Log("IE Bookmarks: skipping directory '" + path + "'; access denied");
                return;
            }

            // Links in a directory come before its subfolders in the list. Each .url file becomes
            // one leaf through ParseURLFile.
            foreach (string file in files)
            {
                ParseURLFile(file, bookmarks);
            }

            string[] directories = Directory.GetDirectories(path);
            foreach (string dir in directories)
            {
                string title = dir[(dir.LastIndexOf('\\') + 1)..];
                var subNode = CreateBookmarkNode(BookmarkDictionaryType.List, title, null);
                var children = GetChildren(subNode);
                if (children != null)
                {
                    AddInternetExplorerBookmarks(dir, children);
                }

                // Adds folder nodes even when the recursion finds nothing inside them.
                bookmarks.Add(subNode);
            }
        }

        private void AddEdgeBookmarks()
        {
            // Edge and Chrome use the same Chromium layout under LocalApplicationData, so both go
            // through AddChromiumBookmarks.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                          "Microsoft", "Edge");
            AddChromiumBookmarks(path);
        }

        private void AddChromeBookmarks()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                          "Google", "Chrome");
            AddChromiumBookmarks(path);
        }

        private void AddChromiumBookmarks(string basePath)
        {
            // Note that this only handles the default user currently; to handle other users, we'd need to have
            // a directory for each - "Profile 1", etc.
            string path = Path.Combine(basePath, "User Data", "Default", "Bookmarks");

            // Skips this browser without logging when its Bookmarks file is missing.
            if (!System.IO.File.Exists(path))
            {
                return;
            }

            string json = System.IO.File.ReadAllText(path);
            JsonDocument document = JsonDocument.Parse(json);
            // Adds nothing when the file has no 'roots' object. Invalid JSON makes Parse throw.
            if (!document.RootElement.TryGetProperty("roots", out JsonElement roots))
            {
                return;
            }

            // Flattens both the bar and 'other' folders into the top-level list, bar contents
            // first. Other entries under roots are not read.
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
        /// Walks a Chromium node's children array. 'url' items become leaves. 'folder' items become
        /// folder nodes that are added first and then filled by recursing into the item. Items of
        /// any other type are skipped. Every item must have 'type' and 'name' properties, and url
        /// items a 'url' property, or GetProperty throws.
        /// </summary>
        private void AddChromiumBookmarks(JsonElement container, List<object> bookmarks)
        {
            if (container.TryGetProperty("children", out JsonElement children))
            {
                foreach (JsonElement item in children.EnumerateArray())
                {
                    string type = item.GetProperty("type").GetString();
                    string name = item.GetProperty("name").GetString();

                    if (type == "url")
                    {
                        string url = item.GetProperty("url").GetString();

                        bookmarks.Add(CreateBookmarkNode(BookmarkDictionaryType.Url, name, url));
                    }
                    else if (type == "folder")
                    {
                        var subNode = CreateBookmarkNode(BookmarkDictionaryType.List, name, null);
                        bookmarks.Add(subNode);

                        AddChromiumBookmarks(item, GetChildren(subNode));
                    }
                }
            }
        }

        /// <summary>
        /// Copies the children of Safari's BookmarksBar folder straight into _bookmarkList as they
        /// were deserialized, so they keep Safari's own keys and values. Entries outside that
        /// folder are not read.
        /// </summary>
        private void AddSafariBookmarks()
        {
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string sourcePath = Path.Combine(appDataPath, "Apple Computer", "Safari", "Bookmarks.plist");
            if (System.IO.File.Exists(sourcePath))
            {
                byte[] xmlBytes = System.IO.File.ReadAllBytes(sourcePath);
                var safariRoot =
                    (Dictionary<object, object>)PListDeserialization.Deserialize(xmlBytes);
                var safariTopLevel = GetChildren(safariRoot);
                // First requires a top-level child titled BookmarksBar and throws
                // InvalidOperationException when there is none. The cast also expects every
                // top-level child to be a dictionary.
                var bookmarkBar = safariTopLevel.Cast<Dictionary<object, object>>()
                    .First(m => (string)m["Title"] == "BookmarksBar");
                var bookmarkBarChildren = GetChildren(bookmarkBar);
                foreach (var dictionary in bookmarkBarChildren)
                {
                    _bookmarkList.Add(dictionary);
                }
            }
        }

        /// <summary>
        /// Builds one leaf from an Internet Shortcut file. The title comes from the file name. The
        /// link comes from the URL line, or from BASEURL when no URL line appears. URL wins in any
        /// order, because it always overwrites while BASEURL only fills a null url: 'BASEURL=a'
        /// then 'URL=b' gives b, and so does the reverse order. With neither line, URLString is
        /// null.
        /// </summary>
        private void ParseURLFile(string filePath, List<object> bookmarks)
        {
            using StreamReader curFile = new StreamReader(filePath);
            String curLine = null;
            String url = null;
            String name = null;

            //based on the file name, determine title
            int lastBackslashIndex = filePath.LastIndexOf('\\');
            int dotIndex = filePath.LastIndexOf('.');
            // For example, 'C:\Fav\News.url' gives 'News', the text between the last backslash and
            // the last dot.
            name = filePath.Substring(lastBackslashIndex + 1,
                dotIndex - (lastBackslashIndex + 1)); //start at the last backslash, end at the last '.'

            while ((curLine = curFile.ReadLine()) != null)
            {
                string key = null;
                string value = null;
                LineAsKVPair(curLine, ref key, ref value);
                // The key is never null here, because LineAsKVPair sets empty strings for lines
                // without '='. So a line such as '[InternetShortcut]' is ignored. Keys compare
                // case-sensitively.
                if (key.Equals("BASEURL") && url == null)
                    url = value;
                if (key.Equals("URL"))
                    url = value;
            }

            bookmarks.Add(CreateBookmarkNode(BookmarkDictionaryType.Url, name, url));
        }

        // split a "key=value" line; lines without '=' give empty key and value
        private static void LineAsKVPair(string line, ref string key, ref string value)
        {
            // Only the ends of the line are trimmed, so 'URL = x' gives the key 'URL ', which
            // matches neither key the caller checks.
            line = line.Trim();
            int separatorIndex = line.IndexOf('=');
            if (separatorIndex < 0)
            {
                key = string.Empty;
                value = string.Empty;
                return;
            }

            // Splits at the first '=', so a value may itself contain '='. For example, 'URL=a?b=c'
            // gives key 'URL' and value 'a?b=c'.
            key = line[..separatorIndex];
            value = line[(separatorIndex + 1)..];
        }

        /// <summary>
        /// Appends child to root's Children list. When root is a leaf, which has no such list,
        /// nothing happens.
        /// </summary>
        private static void AddChildNode(Dictionary<object, object> child, Dictionary<object, object> root)
        {
            var children = GetChildren(root);
            children?.Add(child);
        }

        /// <summary>
        /// Reads each profile returned by FirefoxUtil whose places.sqlite exists and is not empty.
        /// The log counts all profiles, including skipped ones.
        /// </summary>
        private void AddFirefoxBookmarks()
        {
            List<FirefoxProfile> profiles = FirefoxUtil.GetProfiles().ToList();
            Logging.Log("Found {0} Firefox profiles for {1}", profiles.Count, _username);
            foreach (FirefoxProfile profile in profiles)
            {
                string database = Path.Combine(profile.Path, "places.sqlite");
                if (!System.IO.File.Exists(database))
                {
                    continue;
                }

                FileInfo fileInfo = new FileInfo(database);
                if (fileInfo.Length == 0)
                {
                    continue;
                }

                AddFirefoxBookmarksForProfile(database);
            }
        }

        /// <summary>
        /// Opens one connection per profile, which is disposed when the method returns. Failures to
        /// open or query propagate to the caller.
        /// </summary>
        private void AddFirefoxBookmarksForProfile(string dbPath)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=" + dbPath);
            connection.Open();

            // Reads the three Firefox root folders by guid; their contents all land at the top
            // level.
            foreach (string guid in new[] {"menu________", "toolbar_____", "unfiled_____"})
            {
                AddFirefoxBookmarks(connection, guid, _bookmarkList);
            }
        }

        /// <summary>
        /// Recursion looks folders up by guid, so each folder reads only its own contents.
        /// </summary>
        private static void AddFirefoxBookmarks(SQLiteConnection connection, string parent, List<object> bookmarks)
        {
            // Adds each folder row before its subtree is read. The folder's guid becomes the
            // parent of the next query, so the nesting follows moz_bookmarks.parent.
            foreach (FirefoxBookmarkRow row in QueryFirefoxBookmarks(connection, parent))
            {
                if (row.Type == FirefoxBookmarkRowType.Bookmark)
                {
                    bookmarks.Add(CreateBookmarkNode(BookmarkDictionaryType.Url, row.Title, row.Url));
                }
                else if (row.Type == FirefoxBookmarkRowType.Folder)
                {
                    var subNode = CreateBookmarkNode(BookmarkDictionaryType.List, row.Title, null);
                    bookmarks.Add(subNode);

                    AddFirefoxBookmarks(connection, row.Guid, GetChildren(subNode));
                }
            }
        }

        /// <summary>
        /// Yields rows lazily, so the command and reader stay open until enumeration ends. A nested
        /// folder query in AddFirefoxBookmarks therefore runs while the parent's reader is still
        /// open on the same connection.
        /// </summary>
        private static IEnumerable<FirefoxBookmarkRow> QueryFirefoxBookmarks(
            SQLiteConnection connection, string parent)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(FirefoxQuery, connection))
            {
                cmd.Parameters.AddWithValue("parent", parent);
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return FirefoxBookmarkRow.FromReader(reader);
                    }
                }
            }
        }

        /// <summary>
        /// Represents one row returned by FirefoxQuery, with its numeric type mapped to
        /// FirefoxBookmarkRowType.
        /// </summary>
        private class FirefoxBookmarkRow
        {
            public FirefoxBookmarkRowType Type { get; }
            public string Title { get; }
            public string Url { get; }
            public string Guid { get; }

            private FirefoxBookmarkRow(long type, string title, string url, string guid)
            {
                // Type 1 is a bookmark and 2 a folder; the query reads no other type (3 is a
                // separator).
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
                // Reads type as a 64-bit integer. Title, url and guid use 'as string', so a NULL
                // becomes null; this is how folders get a null Url from the LEFT JOIN.
                long type = (long)reader["type"];
                string title = reader["title"] as string;
                string url = reader["url"] as string;

                return new FirefoxBookmarkRow(type, title, url, reader["guid"] as string);
            }
        }

        public enum FirefoxBookmarkRowType
        {
            Bookmark,
            Folder
        }

        #endregion

        #region Bookmarks Dictionary Helpers

        // why this crapshow?  Because we used a dictionary here guarantee consistency when the target-side needs
        // to translate it to objective C data structures (Dictionaries, Lists, etc)
        // warning--the dictionary's aren't typical; the value is always type "object"
        private static Dictionary<object, object> CreateBookmarkNode(BookmarkDictionaryType type, string title, string url)
        {
            var dictionary = new Dictionary<object, object>();

            // Folder nodes use the 'Title' and 'Children' keys that AddSafariBookmarks also reads
            // from Safari's plist. Link nodes keep their title inside URIDictionary under
            // lowercase 'title', with no top-level Title, and their address in URLString, which
            // may be null. GetCount reads WebBookmarkType from nodes of every source.
            switch (type)
            {
                case BookmarkDictionaryType.List:
                    dictionary.Add("Children", new List<object>());
                    dictionary.Add("Title", title);
                    dictionary.Add("WebBookmarkType", "WebBookmarkTypeList");
                    break;
                case BookmarkDictionaryType.Url:
                    var urlDictionary = new Dictionary<string, object>();
                    dictionary.Add("URIDictionary", urlDictionary);
                    urlDictionary.Add("title", title);

                    dictionary.Add("WebBookmarkType", "WebBookmarkTypeLeaf");
                    dictionary.Add("URLString", url);
                    break;
            }

            return dictionary;
        }

        /// <summary>
        /// Returns the node's own list, not a copy, so adding to it changes the tree. Leaves have
        /// no Children key and give null.
        /// </summary>
        private static List<object> GetChildren(Dictionary<object, object> dictionary)
        {
            if (dictionary.TryGetValue("Children", out object value))
            {
                return (List<object>)value;
            }
            return null;
        }

        #endregion

        #endregion
    }
}
