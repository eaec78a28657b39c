/*
 * Serves plist bytes, either given directly or serialized from an object, as an archive file,
 * reading through its own position cursor over streamData.
 */
using System;
using System.IO;
using DrasaZa;

namespace SystemMigration.Core.Archives {
	internal class PlistFile : File
	{

		protected int position = 0;
		protected byte[] streamData = null;
		
		public PlistFile (object data, string archiveUrlString) :
			this (PListSerialization.SerializeToBytes(data), archiveUrlString)
		{
		}
        public PlistFile(byte[] plist, string archiveURLString)
        {
            streamData = plist;

            fileAttr[File.NameKey] = archiveURLString.LastComponentWithDelimiter("/");
            fileAttr[File.ArchiveURLKey] = archiveURLString;
            fileAttr[File.LengthKey] = (long)streamData.Length;
            fileAttr[File.IsDirectoryKey] = false;
            fileAttr[File.ModTimeKey] = Others.UnixEpochDateForDateTime(DateTime.Now);
        }
		
		//
		// File interface
		//
		
		public override bool OpenStream ()
		{
			return true;
		}
		
		public override int ReadStream (ref byte[] inArray, int inArrayOffset, int count)
		{
			int retVal = count;
			// The end check comes first, so once the data is used up the result is 0 even for
			// invalid arguments.
			if (position == streamData.Length)
				return 0;
			if (count < 0)
				return -1;
			if (count > (inArray.Length - inArrayOffset))
				return -1;
			// Example: 10 bytes of data, position 8 and count 5 copy 2 bytes and move position to
			// 10; the next call returns 0.
			if (count > (streamData.Length - position)) 
			{
				retVal = streamData.Length - position;
			}
			
			Array.Copy (streamData, position, inArray, inArrayOffset, retVal);
			position += retVal;

			return retVal;
		}
		
		public override bool  SeekStream (long offset, SeekStart startLoc)
		{
			switch (startLoc)
			{
			case SeekStart.Begin:
				if (offset < 0 || offset > streamData.Length)
					return false;
				position = (int) offset;
				return true;
			case SeekStart.Current:
				var newPos = position + (int) offset;
				if (newPos < 0 || newPos > streamData.Length)
					return false;
				position = newPos;
				return true;
			case SeekStart.End:
				// From the end only zero or negative offsets are allowed, down to the start of the
				// data.
				if (offset > 0 || -offset > streamData.Length)
					return false;
				position = streamData.Length + (int)offset;
				return true;
			default:
				return false;
			}
		}
		
		/// <summary>
		/// The position is kept, so opening the file again does not rewind it.
		/// </summary>
		public override void  CloseStream ()
		{
			/* NOP */
		}
	}
}
