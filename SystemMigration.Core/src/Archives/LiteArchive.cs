/*
 * Writes each file as a length-prefixed record: a 4-byte metadata length from BitConverter in the
 * machine's byte order, the plist-serialized metadata, then, for non-directories, content chunks
 * each prefixed with its 4-byte length and closed by a 4-byte zero. WriteEOF adds one more 4-byte
 * zero after the last record. Every return value counts the bytes written.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using DrasaZa;

namespace SystemMigration.Core.Archives
{

    public class LiteArchive : Archive{

		// "Lite" Archive format normally used in migration, no encryption, compression or eof checking
		
		// Write a file to the archive
		public override long WriteFile (AutoLoader.IMuxerStream outStream, string path, bool isDir, string owner, string mode, File file)
		{
			// Attributes Dictionary
			long bytesWritten = 0;
			// Description of the file
			var metaData = new Dictionary<string,object>() {
				{FileSystemFile.PathKey, file.GetArchivePath()},
				{File.OwnerKey, owner},
				{File.ModeKey, mode},
				{File.CompressionKey, "none"},
			};

			// Windows/FileSystemFile Stuff
			if (file is FileSystemFile) 
			{
				var custPath = ((FileSystemFile)file).CustomIconPath;
				if (custPath != null) 
				{
					try 
					{
						// Any failure reading the icon is swallowed, so the entry is written
						// without an icon.
						var iconData = System.IO.File.ReadAllBytes(custPath);
                        metaData[FileSystemFile.IconPathKey] = iconData;
					}
					catch 
					{
					}
				}
				var origPath = ((FileSystemFile)file).GetPath();
				if (origPath != null) 
				{
                    // "path" holds the archive path, while "rawPath" keeps the original on-disk
                    // path.
                    metaData["rawPath"] = origPath;
                }
			}

			var metaBytes = PListSerialization.SerializeToBytes (metaData);

			int metaBytesLength = metaBytes.Length;
			byte[] metaLengthBytes = BitConverter.GetBytes(metaBytesLength);
			
			// Write out The File's metadata describing the file
			_WriteBytes(outStream, ref metaLengthBytes);
			bytesWritten += metaLengthBytes.Length;
			_WriteBytes(outStream, ref metaBytes);
			bytesWritten += metaBytesLength;

			if (!file.IsDirectory()) 
			{
				// Example: 100 metadata bytes and a 10-byte file give 4 + 100 + 4 + 10 + 4 = 122
				// bytes.
				bytesWritten += _WriteFileData(outStream, file);
			} 

			return bytesWritten;
		}

		private long _WriteFileData (AutoLoader.IMuxerStream outStream, File file)
		{
			long bytesWritten = 0;
			byte[] data = null;
			int bytesRead;
			// Reads until ReadStream returns 0; each chunk is at most fileBuffer.Length bytes.
			while ((bytesRead = file.ReadStream(ref fileBuffer, fileBuffer.Length)) != 0) 
			{
				if (bytesRead < 0)
					throw new Exception($"FileStream.Read returned {bytesRead}");

                data = BitConverter.GetBytes(bytesRead);
				_WriteBytes(outStream, ref data);
				_WriteBytes(outStream, ref fileBuffer, bytesRead);
				bytesWritten += data.Length + bytesRead;
			}
            data = BitConverter.GetBytes(0);
			_WriteBytes(outStream, ref data);
            bytesWritten += data.Length;
            return bytesWritten;
		}

		public override long WriteEOF (AutoLoader.IMuxerStream outStream, long writtenSoFar)
		{
			int nullLen = 0;
			byte[] bytesNull = BitConverter.GetBytes(nullLen);
			_WriteBytes(outStream, ref bytesNull);
			return bytesNull.Length;
		}


		/// <summary>
		/// One 512000-byte buffer per archive instance, reused for every chunk of every file.
		/// </summary>
		protected byte[] fileBuffer = new byte[512000];
	}
}
