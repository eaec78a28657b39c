/*
 * Enumerates local drives, directories and files, skipping the paths in omitPaths, and raises
 * ErrorEvent for file-system errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SystemMigration.Core.Archives;

namespace SystemMigration.Core
{
    public interface IFileSystem
    {
        event EventHandler<FileSystemErrorEventArgs> ErrorEvent;

        IEnumerable<DriveInfo> EnumerateLocalDrives();

        IEnumerable<string> EnumerateDirectories(string basePath, HashSet<string> omitPaths);

        /// <summary>
        /// Returns files already wrapped as FileSystemFile archive entries.
        /// </summary>
        IEnumerable<FileSystemFile> EnumerateFiles(string basePath, HashSet<string> omitPaths, uint maxDepth = 0);
    }
}
