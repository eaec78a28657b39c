using System;
using System.Collections.Generic;
using System.IO;

namespace SystemMigration.Core.Archives
{
    /// <summary>
    /// Streams a set of files as one archive and can resume from a named file.
    /// </summary>
    public class ArchiveWriter
	{
		private readonly string _owner;
		private readonly AutoLoader.IMuxerStream _outStream;
		private string _initialFile;

		public ArchiveWriter(AutoLoader.IMuxerStream outStream, string fileOwner)
		{
			_owner = fileOwner;
			_outStream = outStream;
		}

		public long Write(IEnumerable<File> filesToWrite)
		{
			var archive = new LiteArchive();
			long bytesWritten = 0;
			foreach (var file in filesToWrite)
			{
				bytesWritten += WriteFile(archive, file);
			}

			// The end marker is written even when no file was written, so an empty set still
			// yields a valid archive.
			bytesWritten += archive.WriteEOF(_outStream, bytesWritten);
			return bytesWritten;
		}

		/// <summary>
		/// Tells the writer to resume operations from the specified
		/// file on the next call to Write().  Until that file is encountered
		/// in the enumeration, no data is written to the archive
		/// </summary>
		/// <param name="initialFile"></param>
		public void SetInitialFile(string initialFile)
		{
			_initialFile = initialFile;
		}
		
		protected long WriteFile(Archive archive, File file)
		{
            var archivePath = file.GetArchivePath();
            // While a resume point is set, every file before it is skipped and counts as 0 bytes.
            if (_initialFile != null)
            {
                if (!archivePath.Equals(_initialFile))
                {
                    // not our initial file, don't write file
                    return 0;
                }
                else
                {
                    // found the initial file, reset for future calls
                    DrasaZa.Logging.Log(" Resuming from file {0}", _initialFile);
                    // Cleared so that all files after the resume point are written, and later
                    // calls to Write start from the top.
                    _initialFile = null;
                }
            }

            long bytesWritten = 0;
			string strFileMode;

			// Begin-Open file for read
			if (!file.IsDirectory()) 
			{
				// A file that cannot be opened is skipped with 0 bytes, and the archive goes on
				// without it.
				if (!file.OpenStream()) 
				{
					DrasaZa.Logging.Log("Open failed: {0}", file.GetArchivePath());
					return 0;
				}
				// Modes are octal strings; "040755" carries the directory type bits as well as the
				// permissions.
				strFileMode = "0644";
			} 
			else 
			{
				strFileMode = "040755";
			}
			try 
			{
				// write the file to our outstream
					bytesWritten = archive.WriteFile(_outStream, archivePath, false, _owner, strFileMode, file);
			} 
			finally 
			{
					// Only files were opened above, so only files are closed.
					if (!file.IsDirectory())
							file.CloseStream();
			}
			return bytesWritten;
		}
	}
}
