/*
 * Presents an in-memory collection of strings as a read-only archive file whose contents are each
 * string followed by a separator. The constructor computes the total encoded byte length up front
 * and records URL, name, modification time and length in the file attributes. OpenStream later
 * encodes every string into one byte buffer of exactly that length, drops the collection reference
 * and rewinds. ReadStream copies forward from a shared offset, CloseStream resets that offset to
 * -1, and seeking is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DrasaZa;
using static DrasaZa.Strings;

namespace SystemMigration.Core.Archives
{
	class CollectionFile : File
	{
		private ICollection<String> collection;
		private Encoding encoding;
		private CollectionFileStyle style;

		/// <summary>
		/// Encoded contents, built on the first OpenStream and kept across later opens.
		/// fakeStreamOffset is -1 while closed; otherwise it is the next byte to read.
		/// </summary>
		byte[] fakeStream = null;
		int fakeStreamOffset = -1;

		public enum CollectionFileStyle
		{
			NewLineSeparated
		}

		#region Constructor
		public CollectionFile(ICollection<String> collection, CollectionFileStyle style, Encoding encoding, String archiveURLString)
		{
			long length = 0;
			int styleCount = 0;
			if (style == CollectionFileStyle.NewLineSeparated)
			{
				// Byte count of one "\n" in the given encoding, added once per string, so with
				// UTF-8 the strings "ab" and "c" give (2+1) + (1+1) = 5 bytes.
				styleCount = encoding.GetByteCount("\n");
			}

			foreach (String s in collection)
			{
				length += encoding.GetByteCount(s) + styleCount;
			}

			this.collection = collection;
			this.encoding = encoding;
			this.style = style;

			fileAttr.Add(File.ArchiveURLKey, archiveURLString);
			fileAttr.Add(File.IsDirectoryKey, false);
			fileAttr.Add(File.ModTimeKey, Others.UnixEpochDateForDateTime(DateTime.Now));
			fileAttr.Add(File.NameKey, LastComponentWithDelimiter(archiveURLString, "/"));
			fileAttr.Add(File.LengthKey, length);
		}
		#endregion

		#region Stream Functions
		public override Boolean OpenStream()
		{
			// A second open without a CloseStream in between is refused with false.
			if (fakeStreamOffset != -1) { return false; }

			fakeStreamOffset = 0;
			if (fakeStream == null)
			{
				String styleString = "";
				if (style == CollectionFileStyle.NewLineSeparated)
				{
					styleString = "\n";
				}
				Byte[] styleBytes = encoding.GetBytes(styleString);

				// The buffer size comes from the length computed in the constructor, so the
				// per-string encodings here must produce the same byte counts.
				fakeStream = new Byte[(long)this.fileAttr[File.LengthKey]];
				foreach (String line in collection)
				{
					Byte[] lineBytes = encoding.GetBytes(line);
					Buffer.BlockCopy(lineBytes, 0, fakeStream, this.fakeStreamOffset, lineBytes.Length);
					fakeStreamOffset += lineBytes.Length;

					Buffer.BlockCopy(styleBytes, 0, fakeStream, this.fakeStreamOffset, styleBytes.Length);
					fakeStreamOffset += styleBytes.Length;
				}
				// From here the buffer is the only copy of the data, so a reopen reuses it instead
				// of encoding again.
				this.collection = null;
				fakeStreamOffset = 0;
			}
			return true;
		}

		public override int ReadStream(ref byte[] inArray, int inArrayOffset, int count)
		{
			if (fakeStreamOffset == -1) { return -1; }

			int fakeStreamRemaining = fakeStream.Length - fakeStreamOffset;
			// Reads are clamped to what remains, so at the end of the buffer this returns 0.
			int toRead = count < fakeStreamRemaining ? count : fakeStreamRemaining;
			Buffer.BlockCopy(fakeStream, fakeStreamOffset, inArray, inArrayOffset, toRead);
			fakeStreamOffset += toRead;

			return toRead;
		}

		public override Boolean SeekStream(long offset, SeekStart startLoc)
		{
			return false;
		}

		public override void CloseStream()
		{
			fakeStreamOffset = -1;
		}
		#endregion
	}
}
