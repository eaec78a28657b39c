/*
 * Turns the files an IFileSystem finds under BasePath into one migration component. Populate
 * listens to the file system's error event only while it enumerates, skips files whose extension
 * is in a disallowed media-type table, and passes each kept file to AddFile, which keeps the file
 * list, total size and count in step. Errors other than cancellation are logged and recorded
 * rather than thrown. GetComponentsAtPath splits a folder into one component per subdirectory,
 * plus one "OtherFiles" component of depth 1 for the folder's own files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DrasaZa;
using SystemMigration.Core.Archives;
using SystemMigration.Core.MediaLibraries;
using SystemMigration.Services;
using SystemMigration.SharedResources;
using File = SystemMigration.Core.Archives.File;

namespace SystemMigration.Core.Components;

public class FileSystemComponent : Component
{
    public override string Type { get; }
    public override string Name { get; }

    public override string LocalizedDescription => GetLocalizedDescription();
    public string BasePath { get; }
    public HashSet<string> OmitPaths { get; init; }
    public uint MaxDepth { get; init; }

    /// <summary>
    /// Only AddFile changes _size and _count, so GetSize and GetCount always match the contents of
    /// _files.
    /// </summary>
    private long _size;
    private int _count;
    private readonly LinkedList<File> _files = new();

    /// <summary>
    /// Shared by every instance and filled on first use through DisallowedMediaTypes. Only its keys
    /// are checked, never its values.
    /// </summary>
    private static Dictionary<string, object> _disallowedMediaTypes;

    private static Dictionary<string, object> DisallowedMediaTypes => _disallowedMediaTypes ??= LoadDisallowedMediaTypes();

    private readonly IFileSystem _fileSystem;

    public FileSystemComponent(string mediaType, string name, string basePath, IFileSystem fileSystem)
    {
        Type = mediaType;
        Name = name;
        BasePath = basePath;
        _fileSystem = fileSystem;
    }

    protected override bool Populate(IProfilingProgressService progressService, CancellationToken cancellationToken)
    {
        // Subscribing before enumeration lets errors raised during EnumerateFiles reach this
        // component. The finally block unsubscribes so the shared IFileSystem no longer calls, or
        // holds a reference to, this instance.
        _fileSystem.ErrorEvent += OnFileSystemError;

        try
        {
            progressService.SetCurrentComponent(string.Format(Strings.FILES_FROM_X, Name));

            foreach (FileSystemFile file in _fileSystem.EnumerateFiles(BasePath, OmitPaths, MaxDepth))
            {
                // Cancellation escapes, because the catch filter below excludes
                // OperationCanceledException. The finally block still unsubscribes.
                cancellationToken.ThrowIfCancellationRequested();

                if (!CanAddFile(file)) continue;
                AddFile(file);
                // Progress advances only for files that were actually added.
                progressService.IncrementProgress();
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Any other exception ends the enumeration. Files added before it stay in the
            // component.
            Logging.Log($"Failed to load files from {Name}: {e}");
            AddException(e);
        }
        finally
        {
            _fileSystem.ErrorEvent -= OnFileSystemError;
        }

        // Returns true when at least one file was added, even if an error stopped enumeration
        // later.
        return _files.Any();
    }

    public override long GetSize()
    {
        return _size;
    }

    public override int GetCount()
    {
        return _count;
    }

    public override IEnumerable<File> GetFiles()
    {
        return _files;
    }

    /// <summary>
    /// Protected so subclasses can add files that did not come from enumeration, as MusicComponent
    /// does.
    /// </summary>
    protected void AddFile(File file)
    {
        _files.AddLast(file);
        _size += file.GetFileSize();
        _count++;
    }

    private void OnFileSystemError(object sender, FileSystemErrorEventArgs e)
    {
        AddException(e.Exception);
    }

    /// <summary>
    /// Lowercases the extension and drops its dot before the lookup. For example, "Song.MP3" gives
    /// ".mp3", then "mp3", which is then checked against the table. A file with no extension, such
    /// as "README", gives an empty string and is always allowed.
    /// </summary>
    private static bool CanAddFile(FileSystemFile file)
    {
        string filePath = file.GetPath();
        string extension = Path.GetExtension(filePath).ToLower();

        if (extension.Length == 0) return true;

        extension = extension[1..];

        return !DisallowedMediaTypes.ContainsKey(extension);
    }

    private static Dictionary<string, object> LoadDisallowedMediaTypes()
    {
        // Expects the resource to be an XML plist whose root dictionary holds a "DisallowedTypes"
        // dictionary. Any other shape throws on the casts or the key lookup.
        var deserialized = (Dictionary<string, object>)PListDeserialization.DeserializeXML(Resources.MediaTypes);
        return (Dictionary<string, object>)deserialized["DisallowedTypes"];
    }

    /// <summary>
    /// Each subdirectory becomes a "FolderGrouping" component named after its last path segment and
    /// shares omitPaths. Its MaxDepth stays at the default 0.
    /// </summary>
    public static List<FileSystemComponent> GetComponentsAtPath(IFileSystem fileSystem, string basePath, HashSet<string> omitPaths)
    {
        var components = new List<FileSystemComponent>();

        foreach (string directory in fileSystem.EnumerateDirectories(basePath, omitPaths))
        {
            var directoryComponent = new FileSystemComponent("FolderGrouping", Path.GetFileName(directory), directory, fileSystem)
            {
                OmitPaths = omitPaths,
            };

            components.Add(directoryComponent);
        }

        // Covers files directly in basePath using MaxDepth 1. OmitPaths is left unset here.
        var otherComponent = new FileSystemComponent("OtherFiles", Strings.OTHER_FILES, basePath, fileSystem)
        {
            MaxDepth = 1
        };

        components.Add(otherComponent);

        return components;
    }

    public override string ToString()
    {
        return Type + " (" + BasePath + ")";
    }

    private string GetLocalizedDescription()
    {
        var folderName = Path.GetFileName(BasePath);

        // Path.GetFileName returns an empty string for a root such as "C:\" or a path ending in a
        // separator, so the full path is shown instead.
        if (folderName == string.Empty) folderName = BasePath;

        return string.Format(Strings.FILES_FROM_X, folderName);
    }
}
