/*
 * Lists local fixed drives and walks directory trees lazily, yielding each file as a
 * FileSystemFile paired with its archive URL. A directory's own files are yielded first, then its
 * subdirectories are walked depth-first. Omitted paths, entries with the Hidden attribute and
 * names starting with a dot are skipped. A failure on a single file, including an over-long path,
 * is logged and raised through ErrorEvent without ending the walk.
 */
using Microsoft.Extensions.DependencyInjection;
using DrasaZa;
using SystemMigration.Core.Archives;
using SystemMigration.Services;
using File = System.IO.File;

namespace SystemMigration.Core;

public class FileSystemErrorEventArgs : EventArgs
{
    public Exception Exception { get; init; }
}

[Service(ServiceLifetime.Transient)]
public class FileSystem : IFileSystem
{
    public event EventHandler<FileSystemErrorEventArgs>? ErrorEvent;

    private const int MaxFilePathLength = 1024;
    private const int MaxFileNameLength = 255;

    /// <summary>
    /// Any exception while reading a drive's type or format excludes that drive instead of failing
    /// the whole list.
    /// </summary>
    public IEnumerable<DriveInfo> EnumerateLocalDrives()
    {
        return DriveInfo.GetDrives()
            .Where(drive =>
            {
                try
                {
                    return (drive.DriveType == DriveType.Fixed && drive.DriveFormat != "HFS");
                }
                catch (Exception e)
                {
                    Logging.Log($"Failed to access drive {drive.Name}: {e}");
                    return false;
                }
            });
    }

    /// <summary>
    /// Yields only immediate children of basePath. The recursion happens in EnumerateFiles.
    /// </summary>
    public IEnumerable<string> EnumerateDirectories(string basePath, HashSet<string>? omitPaths)
    {
        if (IsOmitted(basePath, omitPaths))
        {
            yield break;
        }

        if (!Directory.Exists(basePath))
        {
            yield break;
        }

        foreach (var directoryPath in Directory.EnumerateDirectories(basePath))
        {
            if (!IsOmitted(directoryPath, omitPaths)
                && Directory.Exists(directoryPath)
                && !IsHidden(directoryPath))
            {
                yield return directoryPath;
            }
        }
    }

    /// <summary>
    /// maxDepth 0 means no limit: currentDepth starts at 1 and only grows, so it never equals 0.
    /// With maxDepth 1 only basePath's own files are yielded; with 2 its subdirectories' files are
    /// included as well.
    /// </summary>
    public IEnumerable<FileSystemFile> EnumerateFiles(string basePath, HashSet<string>? omitPaths, uint maxDepth = 0)
    {
        return EnumerateFiles(basePath, omitPaths, maxDepth, 1);
    }

    private IEnumerable<FileSystemFile> EnumerateFiles(
        string basePath,
        HashSet<string>? omitPaths,
        uint maxDepth,
        int currentDepth)
    {
        if (IsOmitted(basePath, omitPaths))
        {
            yield break;
        }

        if (!Directory.Exists(basePath))
        {
            yield break;
        }

        foreach (var filePath in Directory.EnumerateFiles(basePath))
        {
            // C# forbids yield return inside a try that has a catch, so the result is carried out
            // of the try in this variable.
            FileSystemFile? file = null;

            try
            {
                if (!File.Exists(filePath) || IsHidden(filePath))
                {
                    continue;
                }

                ThrowIfLongPath(filePath);

                file = new FileSystemFile(filePath, FileSystemFile.ArchiveURLFromPath(filePath));
            }
            catch (Exception e)
            {
                Logging.Log($"Failed to enumerate files in {basePath}: {e}");
                ErrorEvent?.Invoke(this, new FileSystemErrorEventArgs { Exception = e });
            }

            if (file is not null)
            {
                yield return file;
            }

            file = null;
        }

        if (currentDepth == maxDepth)
        {
            yield break;
        }

        foreach (var directoryPath in EnumerateDirectories(basePath, omitPaths))
        {
            // have to use EnumerateFiles() here since we can't yield result to closure
            foreach (var file in EnumerateFiles(directoryPath, omitPaths, maxDepth, currentDepth + 1))
            {
                yield return file;
            }
        }
    }

    private static void ThrowIfLongPath(string filePath)
    {
        var filename = Path.GetFileName(filePath);

        // This index equals the length of the directory part. For "C:\a\b.txt" (10 chars) with
        // filename "b.txt" (5), it is 4, the length of "C:\a".
        var separatorIndex = filePath.Length - filename.Length - 1;
        if (separatorIndex > MaxFilePathLength)
        {
            throw new Exception("Long file path detected.");
        }

        if (filename.Length > MaxFileNameLength)
        {
            throw new Exception("Long file name detected.");
        }
    }

    private static bool IsOmitted(string path, HashSet<string>? omitPaths)
    {
        // The path is lowercased before lookup, so the omit set must hold lowercase paths to
        // match.
        return omitPaths?.Contains(path.ToLower()) ?? false;
    }

    private static bool IsHidden(string path)
    {
        var attributes = File.GetAttributes(path);
        return attributes.HasFlag(FileAttributes.Hidden) || Path.GetFileName(path).StartsWith(".");
    }
}
