/*
 * Abstract base for a migration file, whose attributes live in a string-keyed dictionary that
 * subclasses such as FileSystemFile fill and the getters read back. A static helper builds the
 * x-migration URL that names each file in the archive, and that URL also serves as the file's text
 * form and its sort key. Streaming is left abstract, with the order OpenStream, then ReadStream or
 * SeekStream, then CloseStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SystemMigration.Core.Archives {

		//
		// A Migration File, either representing File System path or memory location
		//

		public abstract class File : IComparable {

				// Abstract Base
				internal Dictionary<string, object> fileAttr = new Dictionary<string, object>();

				// File Attributes
				public const string NameKey = "name";
				public const string IsDirectoryKey = "isDir";
				public const string OwnerKey = "owner";
				public const string ModeKey = "mode";
				public const string CompressionKey = "compression";
				public const string LengthKey = "length";
				public const string ModTimeKey = "modTime";
				public const string ArchiveURLKey = "archiveURL";
				/// <summary>
				/// Read by IsSizeEstimated; an absent entry counts as an exact size.
				/// </summary>
				public const string SizeEstimatedKey = "sizeEstimated";

				// Generate a quick ArchiveURL
				public static string EncodedArchiveURLString(string shortname, string[] domainComponents, string path = null)
				{
						var retVal = new StringBuilder("x-migration://");
						if (shortname != null)
								retVal.Append("user.").Append(shortname.Replace(".", "%2E")).Append(".");
						// With an empty array and a shortname, the host ends in "user.<name>."
						// with a trailing dot.
						for (int x = 0; x < domainComponents.Length; x++) 
						{
								// Dots inside a component are escaped so that only separator dots
								// remain between components.
								retVal.Append(domainComponents[x].ToLower().Replace(".", "%2E")).Append(x < domainComponents.Length-1 ? "." : "");
						}
						// A null path points at the domain root, "/".
						if (path == null)
								retVal.Append("/");
						else 
						{
								// Ensures exactly one slash between host and path when the path
								// lacks one.
								if (!path.StartsWith("/"))
										retVal.Append("/");
								retVal.Append(path);
						}
						return retVal.ToString();
				}

				//
				//	Accessors
				//

				public override string ToString()
				{
						// Unlike GetArchivePath, which returns null, a missing URL gives a
						// placeholder string here.
						if (!fileAttr.ContainsKey(ArchiveURLKey))
								return "::no aurl::";
						return (string)fileAttr[ArchiveURLKey];
				}

				/// <summary>
				/// Each getter returns a fixed fallback ("Error", -1, 0, false or null) when the
				/// attribute was never set, instead of throwing.
				/// </summary>
				public string GetName()
				{
						if (!fileAttr.ContainsKey(NameKey))
								return "Error";
						return (string)fileAttr[NameKey];
				}

				public bool IsDirectory()
				{
						if (!fileAttr.ContainsKey(IsDirectoryKey))
								return false;
						// The stored value must be a boxed bool, or the cast throws
						// InvalidCastException.
						return (bool)fileAttr[IsDirectoryKey];
				}

				public string GetOwner()
				{
						if (!fileAttr.ContainsKey(OwnerKey))
								return "Error";
						return (string)fileAttr[OwnerKey];
				}

				public string GetFileMode()
				{
						if (!fileAttr.ContainsKey(ModeKey))
								return "Error";
						return (string)fileAttr[ModeKey];
				}

				public string GetCompressionMode()
				{
						if (!fileAttr.ContainsKey(CompressionKey))
								return "Error";
						return (string)fileAttr[CompressionKey];
				}

				/// <summary>
				/// -1 means the length is unknown, as distinct from an empty file.
				/// </summary>
				public long GetFileSize()
				{
						if (!fileAttr.ContainsKey(LengthKey))
								return -1;
						// The stored value must be a boxed long; a boxed int would fail this
						// unboxing cast.
						return (long)fileAttr[LengthKey];
				}

				public long GetModTime()
				{
						if (!fileAttr.ContainsKey(ModTimeKey))
								return 0;
						return (long)fileAttr[ModTimeKey];
				}

				public string GetArchivePath()
				{
						if (!fileAttr.ContainsKey(ArchiveURLKey))
								return null;
						return (string)fileAttr[ArchiveURLKey];
				}

        public bool IsSizeEstimated()
        {
            if (!fileAttr.ContainsKey(SizeEstimatedKey))
                return false;
            return (bool)fileAttr[SizeEstimatedKey];
        }

        //
        // Interfaces
        //

        public abstract bool OpenStream();

				/// <summary>
				/// FileSystemFile's version returns -1 before OpenStream, otherwise the byte count
				/// from its FileStream.
				/// </summary>
				public abstract int ReadStream(ref byte[] inArray, int inArrayOffset, int count);

        public int ReadStream(ref byte[] inArray, int count)
        {
            // Fills the buffer from its start.
            return ReadStream(ref inArray, 0, count);
        }

        public abstract bool SeekStream(long offset, SeekStart startLoc);

				public abstract void CloseStream();

                /// <summary>
                /// Only subclasses that override this, and report true from SupportsFileStream,
                /// return a stream.
                /// </summary>
                public virtual FileStream GetFileStream()
                {
                    throw new NotSupportedException();
                }

                public virtual bool SupportsFileStream()
                {
                    return false;
                }

        // IComparable interface
        public int CompareTo(object obj2)
        {
            // Rejects null and non-File arguments with ArgumentException rather than ordering
            // them.
            if (obj2 == null || !(obj2 is File))
            {
                throw new ArgumentException();
            }
            var f2 = (File)obj2;
            var archivePath = f2.GetArchivePath();
            if(archivePath == null)
                throw new ArgumentException();
            // Case-insensitive order by archive URL; this instance must also have a URL, since a
            // null one throws on ToLower.
            return GetArchivePath().ToLower().CompareTo(archivePath.ToLower());
        }

        /// <summary>
        /// The base reports success without doing anything.
        /// </summary>
        public virtual bool CalculateExactSize()
        {
            return true;
        }
    }
}
