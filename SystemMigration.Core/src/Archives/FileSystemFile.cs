/*
 * Builds archive entries for files and folders on the local disk. ArchiveURLFromPath maps a full
 * path to an archive URL: a subdomain of the matching user home folder first, then the shared
 * public folder, and otherwise the drive. FileForOnDiskFile keeps one FileSystemFile per
 * lower-cased path. The constructor stores size, directory flag and last-write time in the
 * inherited fileAttr dictionary, and the stream methods give the archive writer sequential reads.
 * OpenStream must come before ReadStream or SeekStream, and CloseStream after them; while no
 * stream is open, ReadStream returns -1 and SeekStream returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DrasaZa;

namespace SystemMigration.Core.Archives
{
    //
    // Represents a local file on the user's disk
    //
    public class FileSystemFile : File
    {
        public const string PathKey = "path";
        public const string IconPathKey = "icon";

        /// <summary>
        /// Cache keyed by the lower-cased full path, so paths that differ only in case share one
        /// instance; it is static, and nothing here removes entries.
        /// </summary>
        private static readonly Dictionary<string, FileSystemFile> sAlreadyCreatedFiles = new Dictionary<string, FileSystemFile>();

        /// <summary>
        /// Filled lazily on the first path that matches no home folder, then reused; being public,
        /// it can also be set from outside before that.
        /// </summary>
        public static string sUsersSharedPath = null;

        public static string ArchiveURLFromPath(string fullpath)
        {
            string archiveURLString = null;

            // If this path is in a user directory, get the user domain and URL from that
            foreach (var pair in SystemProfiler.HomeDirectoryMap)
            {
                var shortname = pair.Key;
                var path = pair.Value;

                // The match is case-insensitive and ends at a folder boundary, so "C:\Users\Ann" does
                // not match "C:\Users\Anna"; the first match in the map wins.
                if (fullpath.ToLower().StartsWith(path.ToLower())
                    && (fullpath.Length == path.Length || fullpath[path.Length] == '\\' || fullpath[path.Length] == Path.DirectorySeparatorChar))
                {
                    // Example: with the map entry "ann" => "C:\Users\Ann" and fullpath
                    // "C:\Users\Ann\Music\a.mp3", trimmedPath is "\Music\a.mp3", subDomain becomes
                    // "music" and pathInDomain is "/a.mp3".
                    var subDomain = "";
                    var trimmedPath = fullpath.Substring(path.Length);

                    var subDomainExtension = SubDomainTypeForHomeDirectoryPath(trimmedPath, ref subDomain);
                    string pathInDomain = subDomainExtension.Replace('\\', '/');
                    archiveURLString = EncodedArchiveURLString(shortname, new string[] { subDomain }, pathInDomain);
                    break;
                }
            }

            // Reached only when no home folder matched; the shared folder is tried before the
            // drive fallback.
            if (archiveURLString == null)
            {
                if (sUsersSharedPath == null)
                {
                    //Note: This isn't really defined similar to %ALLUSERSPROFILE% but decided to go that route to be consistent with the mac %PUBLIC%
                    if (Environment.OSVersion.Version.Major >= 6)
                        sUsersSharedPath = Environment.ExpandEnvironmentVariables("%PUBLIC%");
                    else
                        sUsersSharedPath = Environment.ExpandEnvironmentVariables("%ALLUSERSPROFILE%");
                }
                // Whatever doesn't get set here will get it's own domain
                if (fullpath.Contains(sUsersSharedPath))
                {
                    // C:\Users\Name => user://<shortName>/shared/
                    var subdomainType = fullpath.Substring(sUsersSharedPath.Length);
                    // Example: with the shared path "C:\Users\Public" and fullpath
                    // "C:\Users\Public\Music\x.mp3", pathInDomain is "/Music/x.mp3".
                    string pathInDomain = subdomainType.Replace('\\', '/');
                    archiveURLString = EncodedArchiveURLString(null, new string[] { "shared", "shared", "file" }, pathInDomain);
                }
                else
                {
                    // <DriveLetter>:\blah => disk://<driveLetter>/blah
                    var driveLetter = fullpath.Substring(0, fullpath.IndexOf(':'));
                    // Example: "C:\Data\a.txt" gives driveLetter "C" and filepath "Data/a.txt",
                    // since everything up to the first backslash is dropped.
                    var filepath = fullpath.Substring(fullpath.IndexOf('\\') + 1).Replace('\\', '/');
                    archiveURLString = EncodedArchiveURLString(null, new string[] { "disk", driveLetter, "file" }, filepath);
                }
            }

            return archiveURLString;
        }

        #region SubDomain Types
        // parse the home directory sub-domain type from trimmedPath, Windows versions
        // Parse shared path similar to mac path (u://<shortname>/<subdomain>/...), using 'domain'
        private static string SubDomainTypeForHomeDirectoryPath(string trimmedPath, ref string subDomainType)
        {
            // trimmedPath is expected to start with '\'; an empty one (the home folder itself) has no entry.
            string extension = trimmedPath.Length > 0 ? trimmedPath.Substring(1) : trimmedPath;    // trim off preceding '\' to get a first '\' delimited entry
            // The lower-cased split is used only for matching the first folder name; the returned
            // remainder is cut from trimmedPath, so it keeps its original case.
            string[] extensions = extension.ToLower().Split('\\', Path.DirectorySeparatorChar);

            if (extensions.Length >= 1 && extensions[0].Equals("music"))
            {
                subDomainType = "music";
                return trimmedPath.Substring("\\music".Length);
            }
            else if (extensions.Length >= 1 && extensions[0].Equals("videos"))
            {
                // The Videos folder is filed under "movies"; cutting "\\movies".Length works
                // because it has the same 7 characters as "\videos".
                subDomainType = "movies";
                return trimmedPath.Substring("\\movies".Length);
            }
            else if (extensions.Length >= 1 && extensions[0].Equals("pictures"))
            {
                subDomainType = "pictures";
                return trimmedPath.Substring("\\pictures".Length);
            }
            else if (extensions.Length >= 1 && extensions[0].Equals("documents"))
            {
                subDomainType = "documents";
                return trimmedPath.Substring("\\documents".Length);
            }
            else if (extensions.Length >= 1 && extensions[0].Equals("downloads"))
            {
                subDomainType = "downloads";
                return trimmedPath.Substring("\\downloads".Length);
            }
            else if (extensions.Length >= 1 && extensions[0].Equals("appdata"))
            {
                subDomainType = "appdata";
                return trimmedPath.Substring("\\appdata".Length);
            }
            else
            {
                // Any other first folder, or the home folder itself, goes to the "file" subdomain
                // with the path unchanged, leading separator included.
                subDomainType = "file";
                return trimmedPath;
            }
        }
        #endregion

        //
        // Convenience function returns file object or null if not found
        //
        public static File FileForOnDiskFile(string fullpath)
        {
            FileSystemFile retVal;
            if (sAlreadyCreatedFiles.ContainsKey(fullpath.ToLower()))
            {
                retVal = sAlreadyCreatedFiles[fullpath.ToLower()];
            }
            else
            {
                // The URL is built before the existence check, so it is computed even for a path
                // that turns out to be missing.
                var aurl = ArchiveURLFromPath(fullpath);
                try
                {
                    // FileSystemFile constructor throws FileNotFoundException in the file/directory doesn't exist
                    retVal = new FileSystemFile(fullpath, aurl);
                }
                catch (FileNotFoundException)
                {
                    // A missing path is not cached, so a later call for the same path checks the
                    // disk again.
                    return null;
                }
                sAlreadyCreatedFiles[fullpath.ToLower()] = retVal;
            }

            return retVal;
        }

        private FileStream stream;

        public FileSystemFile() { }

        /**
         * @brief Creates a new file from an on disk file
         */
		// Straight-forward constructor with known values
        public FileSystemFile(string fullPath, string archiveURLString) 
		{
            // A plain file is checked before a directory; a directory keeps size 0.
            FileSystemInfo info;
            long size = 0;
            bool isDirectory = false;

			// Grab Attributes
			if (System.IO.File.Exists(fullPath)) 
			{
                var fileInfo = new FileInfo(fullPath);
				size = fileInfo.Length;
                info = fileInfo;
			} 
			else if (Directory.Exists(fullPath)) 
			{
                info = new DirectoryInfo(fullPath);
                isDirectory = true;
			} 
			else 
			{				
                throw new FileNotFoundException();
			}

            // The modification time comes from the UTC last-write time.
            _InitWithAttributes(fullPath, archiveURLString, size, Others.UnixEpochDateForDateTime(info.LastWriteTimeUtc), isDirectory);
        }

        void _InitWithAttributes(string fullPath, string archiveURLString, long size, long modTime, bool isDirectory)
        {
            // Dictionary.Add throws on a key that is already present, so this must run only once
            // per instance.
            fileAttr.Add(IsDirectoryKey, isDirectory);
            fileAttr.Add(PathKey, fullPath);
            fileAttr.Add(LengthKey, size);
            fileAttr.Add(ModTimeKey, modTime);
            // Name is the last "/" component of the archive URL, not of the disk path.
            fileAttr.Add(NameKey, StringUtil.LastComponentWithDelimiter(archiveURLString, "/"));
            fileAttr.Add(ArchiveURLKey, archiveURLString);
        }

        public override bool OpenStream()
		{
            try
            {
                var path = (string)fileAttr[PathKey];

                // An open stream is reused, so calling OpenStream twice does not reopen the file
                // or rewind it.
                if (stream == null)
                {
                    stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 0, options: FileOptions.SequentialScan);
                }

                // A stream that cannot read or seek stays assigned, yet reports failure here.
                if (!stream.CanRead || !stream.CanSeek)
                    return false;
            }
            catch (Exception ex)
            {
                // Any open failure, such as a locked or unreadable file, is reported to analytics
                // and logged, and the caller only sees false.
                Analytics.Client.SendEvent(SystemMigration.Analytics.Event.ForError(SystemMigration.Analytics.ErrorSeverity.Unknown, ex));

                Logging.Log("Failed to open stream for File, exception: {0}", ex);
                return false;
            }

            return true;
		}

		public override int ReadStream(ref byte[] inArray, int offset, int count)
		{
			// -1 marks "not opened"; LiteArchive turns a negative count into an exception.
			if (stream == null)
				return -1;
            return stream.Read(inArray, offset, count);
		}

		public override bool SeekStream(long offset, SeekStart startLoc)
		{
			if (stream == null)
				return false;
            // Maps the archive's SeekStart onto SeekOrigin; the default case covers values outside
            // the enum.
            var origin = SeekOrigin.Begin;
            switch (startLoc)
            {
                case SeekStart.Begin:
                    origin = SeekOrigin.Begin; break;
                case SeekStart.Current:
                    origin = SeekOrigin.Current; break;
                case SeekStart.End:
                    origin = SeekOrigin.End; break;
                default:
                    return false;
            }

            // Seek errors are not caught here, so they reach the caller instead of returning
            // false.
            stream.Seek(offset, origin);
			return true;
		}

		public override void CloseStream()
		{
			// Clearing the field lets a later OpenStream open the file anew from the start.
			if (stream != null) 
			{
				stream.Close();
				stream = null;
			}
		}

        /// <summary>
        /// Returns null whenever the stream is not open.
        /// </summary>
        public override FileStream GetFileStream()
        {
            return stream;
        }

        public override bool SupportsFileStream() {
		    return true;
        }

        // Custom Icon, if set
        public string CustomIconPath 
        {
            // Null when no icon was set; LiteArchive then writes no icon into the metadata.
            get 
            {
                if (fileAttr.ContainsKey(IconPathKey))
                    return (string)fileAttr[IconPathKey];
                return null;
            }
            set 
            {
                fileAttr[IconPathKey] = value;
            }
        }

		// Raw path
		public string GetPath ()
		{
            // Returns the on-disk path stored by the constructor, or null for an instance built
            // with the empty constructor.
            if (fileAttr.ContainsKey(PathKey))
                return (string)fileAttr[PathKey];
            return null;
		}
    }
}
