/*
 * Answers a request for facts about a list of paths: FromPayload unpacks the paths and the
 * directory-sizing flag, and SendResultOnStream gathers dates, type, full path and size for each
 * path that exists. It then sends them as a serialized plist keyed by the path as requested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;
using DrasaZa;

namespace SystemMigration.Core.AutoLoader.Actions
{
    public class PathInfoAction : Action
    {
        public const string PathInfoActionPathsKey = "paths";
        public const string PathInfoActionSizeDirectoriesKey = "sizeDirectories";
        public const string WindowsPathCreationDateKey = "CreationDate";
        public const string WindowsPathAccessDateKey = "AccessDate";
        public const string WindowsPathModificationDateKey = "ModificationDate";
        public const string WindowsPathIsDirectoryKey = "IsDirectory";
        public const string WindowsPathFullPathKey = "FullPath";
        public const string WindowsPathSizeKey = "Size";

        private readonly string[] _paths;
        private readonly bool _sizeDirectories;

        /// <summary>
        /// Expects a dictionary with an object array of strings under "paths" and an optional bool
        /// under "sizeDirectories"; any missing key or wrong type is reported and turns into null.
        /// </summary>
        public static PathInfoAction FromPayload(object payload)
        {
            try
            {
                var dic = (Dictionary<string, object>)payload;

                // No need to verify OK type conversion as it'll be caught by the exception
                var paths = Array.ConvertAll(
                    (object[])dic[PathInfoActionPathsKey],
                    value => (string)value);

                bool sizeDirs = false;
                if (dic.ContainsKey(PathInfoActionSizeDirectoriesKey))
                    sizeDirs = (bool)dic[PathInfoActionSizeDirectoriesKey];

                return new PathInfoAction(paths, sizeDirs);
            }
            catch (Exception ex)
            {
                Analytics.Client.SendEvent(SystemMigration.Analytics.Event.ForError(SystemMigration.Analytics.ErrorSeverity.Unknown, ex));

                Logging.Log("Failed to deserialize PathInfo action: {0}", ex);
                return null;
            }
        }

        private PathInfoAction(string[] newPaths, bool directorySizing)
        {
            _paths = newPaths;
            _sizeDirectories = directorySizing;
        }

        public override long SendResultOnStream(IMuxerStream stream)
        {
            // This is going to be converted to a NSDictionary and must conform to its requirements
            // As listed in PlistSerialization.cs
            var dictionaryRepresentation = new Dictionary<string, object>();

            foreach (var path in _paths)
            {
                try
                {
                    // Environment variables in a path are expanded, but the result is keyed by the
                    // unexpanded path.
                    var fullPathString = Environment.ExpandEnvironmentVariables(path);

                    var fi = new FileInfo(fullPathString);
                    var isDir = (fi.Attributes & FileAttributes.Directory) == FileAttributes.Directory;

                    // If it's a directory, make sure we get an absolute-everything matching
                    if (isDir)
                    {
                        var di = new DirectoryInfo(fullPathString);
                        // Missing paths are left out of the result without any error entry.
                        if (!di.Exists) continue; // We choose to omit directories that weren't found
                    }
                    else
                    {
                        if (!fi.Exists) continue;
                    }

                    long size = 0;
                    // Files are always sized; directories are sized only when the payload asked
                    // for it, and otherwise report 0.
                    if (!isDir || isDir && _sizeDirectories)
                    {
                        size = FileSizer.SizeForPath(fullPathString);
                    }

                    // This should mimic the result of our path info extraction as found on Mac in EnumerationManager
                    var innerDictionary = new Dictionary<string, object>();
                    innerDictionary.Add(WindowsPathCreationDateKey, fi.CreationTime);
                    innerDictionary.Add(WindowsPathAccessDateKey, fi.LastAccessTime);
                    innerDictionary.Add(WindowsPathModificationDateKey, fi.LastWriteTime);
                    innerDictionary.Add(WindowsPathIsDirectoryKey, isDir);
                    innerDictionary.Add(WindowsPathFullPathKey, fi.FullName);
                    innerDictionary.Add(WindowsPathSizeKey, size);

                    // A path listed twice makes Add throw; the catch below logs it, so only the
                    // first entry is kept.
                    dictionaryRepresentation.Add(path, innerDictionary);
                }
                catch (Exception ex)
                {
                    Analytics.Client.SendEvent(SystemMigration.Analytics.Event.ForError(SystemMigration.Analytics.ErrorSeverity.Unknown, ex));

                    // We had an error sizing, report it and keep going
                    Logging.Log("Unable to retrieve file info for {0}: {1}", path, ex);
                }
            }

            var serializedBytes = PListSerialization.SerializeToBytes(dictionaryRepresentation, false);
            // The result is sent as a success even when every path was skipped or failed.
            return SendResultOnStream(stream, CreateResult(Action.Result.Success, serializedBytes));
        }
    }

}
