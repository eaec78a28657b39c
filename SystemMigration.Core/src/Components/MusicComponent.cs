/*
 * Adds the user's iTunes library media to the file-system component for a music folder. Populate
 * runs the iTunes step first and then the base enumeration of BasePath, so both sets of files go
 * into the same list. The iTunes step locates the executable through the registry and checks its
 * version against a minimum. It then runs iTunes with /ExportXML to write the library plist under
 * BasePath and walks each track's Location, keeping existing files on local drives. Tracks outside
 * the iTunes folder are also mapped from persistent ID to archive path, and the map is stored as
 * an extra plist flagged for remapping.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Threading;
using Microsoft.Win32;
using DrasaZa;
using SystemMigration.Core.Archives;
using SystemMigration.SharedResources;
using SystemMigration.Services;
using File = SystemMigration.Core.Archives.File;

namespace SystemMigration.Core.Components;

public class MusicComponent : FileSystemComponent
{
    public override string LocalizedDescription => string.Format(Strings.MEDIA_FROM_X, Strings.ITUNES);

    private const string iTunesMinimumVersion = "12.12.3.3";
    private readonly string _username;
    /// <summary>
    /// The base class keeps its IFileSystem private, so this class holds its own reference to call
    /// EnumerateLocalDrives.
    /// </summary>
    private readonly IFileSystem _fileSystem;

    public MusicComponent(string mediaType, string name, string basePath, string username, IFileSystem fileSystem) : base(mediaType, name, basePath, fileSystem)
    {
        _username = username;
        _fileSystem = fileSystem;
    }

    protected override bool Populate(IProfilingProgressService progressService, CancellationToken cancellationToken)
    {
        // A failed or skipped iTunes step never prevents the base enumeration, because
        // PopulateITunesMedia catches everything except cancellation.
        PopulateITunesMedia(progressService, cancellationToken);

        return base.Populate(progressService, cancellationToken);
    }

    private void PopulateITunesMedia(IProfilingProgressService progressService, CancellationToken cancellationToken)
    {
        try
        {
            // locate iTunes executable

            string executablePath = null;
            string iTunesVersion = null;

            // The App Paths key's default value holds the executable path, and the version comes
            // from that file's ProductVersion. The key is opened with read-only ExecuteKey rights.
            RegistryKey pathKey = Registry.CurrentUser?.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\iTunes.exe", RegistryRights.ExecuteKey);

            if (pathKey is not null)
            {
                executablePath = (string)pathKey.GetValue(null);
                if (executablePath is not null)
                {
                    FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(executablePath);
                    iTunesVersion = versionInfo.ProductVersion;
                }

                pathKey.Close();
            }

            if (executablePath is null)
            {
                // On 64-bit Windows the 64-bit registry view is opened explicitly, so the lookup
                // does not depend on this process's bitness.
                RegistryKey localMachineKey = OperatingSystem.IsWindows() && Environment.Is64BitOperatingSystem ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64) : Registry.LocalMachine;

                pathKey = localMachineKey?.OpenSubKey(@"SOFTWARE\Apple Computer, Inc.\iTunes", RegistryRights.ExecuteKey);
                localMachineKey?.Close();

                if (pathKey is not null)
                {
                    // InstallDir is a folder, so the executable name is appended to it. Version is
                    // read even when InstallDir is missing, but the check below then stops on the
                    // null path.
                    string installDir = (string)pathKey.GetValue("InstallDir");

                    if (installDir is not null)
                    {
                        executablePath = Path.Combine(installDir, "iTunes.exe");
                    }

                    iTunesVersion = (string)pathKey.GetValue("Version");
                    pathKey.Close();
                }
            }

            if (executablePath is null)
            {
                Logging.Log("Unable to determine location of iTunes application");
                return;
            }

            if (string.IsNullOrEmpty(iTunesVersion))
            {
                Logging.Log("Unable to determine version of iTunes application");
                return;
            }

            if (Others.CompareVersionStrings(iTunesVersion, iTunesMinimumVersion) < 0)
            {
                Logging.Log($"iTunes version {iTunesVersion} does not meet the minimum requirement ({iTunesMinimumVersion})");
                return;
            }

            progressService.SetCurrentComponent(string.Format(Strings.MEDIA_FROM_X, Strings.ITUNES));

            // For a BasePath of "C:\Music", the export goes to "C:\Music\iTunes\iTunes Music
            // Library.xml".
            string libraryDirectoryPath = BasePath + "\\iTunes";
            string librarySparseFileExportPath = libraryDirectoryPath + "\\iTunes Music Library.xml";

            // The export path is quoted so that spaces in it stay one argument.
            Process exportProcess = Process.Start(executablePath, "/ExportXML \"" + librarySparseFileExportPath + "\"");

            if (exportProcess == null)
            {
                Logging.Log("Failed to launch iTunes to generate library XML");
                return;
            }

            // 180000 ms is 3 minutes. If iTunes has not exited by then, the step gives up without
            // reading anything.
            bool exited = exportProcess.WaitForExit(180000); // wait up to 3 minutes

            if (!exited)
            {
                Logging.Log("Timed out while waiting for iTunes to generate library XML");
                return;
            }

            // Only exit code 1 is accepted. Any other code, including 0, ends the step.
            if (exportProcess.ExitCode != 1)
            {
                Logging.Log("iTunes exited with code: {0}", exportProcess.ExitCode);
                return;
            }

            // load library

            int count = 0;

            var paths = new System.Collections.Generic.Dictionary<string, string>();

            // The process exiting does not prove that the file was written, so its existence is
            // checked before reading.
            if (!System.IO.File.Exists(librarySparseFileExportPath))
            {
                Logging.Log("No iTunes library found at {0}", librarySparseFileExportPath);
                return;
            }

            // Drive names such as "C:\" become "c", matching the form produced for each track path
            // below.
            var localDriveLetters = _fileSystem.EnumerateLocalDrives().Select(m => m.Name[..m.Name.IndexOf(":")].ToLower()).ToHashSet();

            byte[] data = System.IO.File.ReadAllBytes(librarySparseFileExportPath);

            var dictionary = (System.Collections.Generic.Dictionary<string, object>)PListDeserialization.Deserialize(data);
            // Only the values of the "Tracks" dictionary are used. Each value is one track's
            // dictionary.
            var tracks = (System.Collections.Generic.Dictionary<string, object>)dictionary["Tracks"];

            foreach ((_, object value) in tracks)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    var track = (System.Collections.Generic.Dictionary<string, object>)value;

                    if (!track.TryGetValue("Location", out object locationObject))
                        continue;

                    var uri = new Uri((string)locationObject);

                    string path = uri.LocalPath;

                    // When the local path contains the URI host after its first character, as in
                    // "\\host\C:\Music\a.mp3", everything up to the host and the following
                    // separator is cut, leaving "C:\Music\a.mp3". An empty host matches at 0 and
                    // leaves the path unchanged.
                    int hostPosition = path.IndexOf(uri.Host);

                    if (hostPosition > 0)
                        path = path[(hostPosition + uri.Host.Length + 1)..];

                    if (!System.IO.File.Exists(path)) continue;

                    // Takes the text before the first colon as the drive letter, in lowercase, so
                    // it can be compared with localDriveLetters.
                    string drive = path[..path.IndexOf(":")].ToLower();

                    if (!localDriveLetters.Contains(drive))
                    {
                        Logging.Log($"Not adding iTunes media from non-local drive '{drive}': {path}");
                        continue;
                    }

                    File file = FileSystemFile.FileForOnDiskFile(path);

                    // Tracks outside the iTunes folder get a persistent ID to archive path entry.
                    // A repeated ID keeps the last path.
                    if (!path.StartsWith(libraryDirectoryPath))
                    {
                        var persistentId = (string)track["Persistent ID"];
                        paths[persistentId] = file.GetArchivePath();
                    }

                    // Files under BasePath are left to the base enumeration that follows, so only
                    // outside files are added here.
                    if (!path.StartsWith(BasePath))
                    {
                        AddFile(file);
                        count++;
                    }

                    // Progress counts every track that reaches this point, including those under
                    // BasePath that were not added.
                    progressService.IncrementProgress();
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // A bad track is logged and recorded, and the loop moves on to the next one.
                    Logging.Log($"Exception adding sparse iTunes file: {e}");
                    AddException(e);
                }
            }

            Logging.Log("Mapped {0} iTunes-sparse, added {1} component-sparse files for component {2}", paths.Count, count, BasePath);

            // The map is written only when it is non-empty. It becomes an in-memory plist at
            // "Music/SparseiTunes.plist" under the user's meta/file archive area, and the
            // component is flagged for remapping.
            if (paths.Any())
            {
                byte[] pathData = PListSerialization.SerializeToBytes(paths, false);
                var archivePath = File.EncodedArchiveURLString(_username, new[] { "meta", "file" }, "Music/SparseiTunes.plist");
                var pathFile = new MemoryFile(pathData, archivePath);

                AddFile(pathFile);
                Attributes["iTunesFileRemappingRequired"] = true;
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Any failure outside the per-track loop ends the iTunes step without adding further
            // files.
            Logging.Log($"Exception adding sparse iTunes files: {e}");
            AddException(e);
        }
    }
}
