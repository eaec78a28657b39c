using System;
using System.Collections.Generic;
using System.IO.Compression;

using DrasaZa;
using SystemMigration.Core.Archives;

namespace SystemMigration.Core
{
	//A simple in-memory file based on a list of dictionaries recieved from contacts
	class ABFile : File
	{
		public ABFile (List<Dictionary<string, object>> allContacts, string archiveURLString)
		{
			streamData = PListSerialization.SerializeToBytes (allContacts, true);
			// The entry name is the part after the last slash of the archive URL.
			fileAttr [NameKey] = Strings.LastComponentWithDelimiter (archiveURLString, @"/");
			fileAttr [ArchiveURLKey] = archiveURLString;
			fileAttr [LengthKey] = (long)streamData.Length;
			fileAttr [IsDirectoryKey] = false;
			fileAttr [ModTimeKey] = Others.UnixEpochDateForDateTime (DateTime.Now);
		}

		/// <summary>
		/// Read cursor shared by ReadStream and SeekStream; it stays between 0 and the data length.
		/// </summary>
		protected int position = 0;
		protected byte[] streamData = null;
		
		public override bool OpenStream ()
		{
			return true;
		}

		/// <summary>
		/// Returns 0 at end of data, -1 for a negative count or one larger than the whole target
		/// array, otherwise the bytes copied. With 10 bytes left and count 64, it copies 10. The
		/// count is checked against the array length, not against the room left after
		/// inArrayOffset.
		/// </summary>
		public override int ReadStream (ref byte[] inArray, int inArrayOffset, int count)
		{
			int finalCount = count;
			
			if (position == streamData.Length) //EOF
				return 0;
			
			if (count < 0) //Bail if we try to read less than 0 bytes
				return -1;
			
			if (count > inArray.Length) //Bail if we are asking to read more bytes than the array is big
				return -1;
			
			//Overflowing read bytes
			if (count + position > streamData.Length)
				finalCount = streamData.Length - position;
			
			Array.Copy (streamData, position, inArray, inArrayOffset, finalCount);
			
			position += finalCount;
			
			return finalCount;
		}

		/// <summary>
		/// An offset from End must be negative, so End with offset 0 is refused even though Begin
		/// with the length is allowed. A failed seek leaves the cursor where it was.
		/// </summary>
		public override bool SeekStream (long offset, SeekStart startLoc)
		{
			switch (startLoc) {
				case SeekStart.Begin:
					if (offset >= 0 && offset <= streamData.Length ) {
						position = (int)offset;
						return true;
					}
					break;
				case SeekStart.Current:
					int newLocation = position + (int)offset;
					if (newLocation < 0 || newLocation > streamData.Length )
						return false;
					
					position = newLocation;
					return true;
				case SeekStart.End:
					if (offset < 0 && -offset <= streamData.Length) {
						position = streamData.Length + (int)offset;
						return true;
					}
					break;
			}
			return false;
		}

		public override void CloseStream ()
		{

		}
	}
}
