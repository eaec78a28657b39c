using System;
using System.IO;
using DrasaZa;
using static DrasaZa.Logging;
using FileSizer = DrasaZa.FileSizer;

namespace SystemMigration.Core.Archives
{
	public class WindowsTextFile : FileSystemFile
	{
		private readonly OEFile oeFile = null;

		public WindowsTextFile(OEFile oeMessage) : base()
		{
			this.oeFile = oeMessage;
			fileAttr = oeFile.fileAttr;
			fileAttr[SizeEstimatedKey] = true;
		}

		public WindowsTextFile(String fullPath, String archivePath) : base(fullPath, archivePath)
		{
			fileAttr[SizeEstimatedKey] = true;
		}

		public override bool CalculateExactSize()
		{
			long estimatedSize = (long)fileAttr[LengthKey];
			long exactSize = 0;

			const int maxCopyBufferSize = 512000;
			int copyBufferSize = estimatedSize > maxCopyBufferSize ? maxCopyBufferSize : (int)estimatedSize;
			byte[] tempArray = new byte[copyBufferSize];
			int amtRead;
			int reported = 0;

			if (!OpenStream())
			{
				Logging.Log("Failed to open {0} for size calculation", GetArchivePath());
				return false;
			}

			while ((amtRead = TransformStream(ref tempArray, 0, copyBufferSize, out reported)) > 0)
			{
				exactSize += amtRead;
			}

			CloseStream();


			//communicate the exact size to our controller
			this.fileAttr[LengthKey] = exactSize;
			this.fileAttr[SizeEstimatedKey] = false;
			return true;
		}

		public override bool OpenStream()
		{
			if (this.oeFile != null)
			{
				return oeFile.OpenStream();
			}
			return base.OpenStream();
		}

		public override void CloseStream()
		{
			if (this.oeFile != null)
			{
				oeFile.CloseStream();
			}
			else
			{
				base.CloseStream();
			}
		}

		public int TransformStream(ref byte[] inArray, int inArrayOffset, int count, out int underlyingRead)
		{
			Byte[] newArray = new Byte[count];
			int read;
			if (oeFile != null) { read = oeFile.ReadStream(ref newArray, 0, count); }
			else { read = base.ReadStream(ref newArray, 0, count); }
			underlyingRead = read;
			if (!(read > 0)) { return 0; }

			//if we are reading a byte \r at the very end of our buffer, then adjust accordingly, and don't report it for copying
			//if this \r and the next char in the file is not \n, just pretend we didn't see it, return the byte to the file reader
			if (newArray[read - 1] == 13) // \r
			{
				byte[] temp = new Byte[1];
				int tempRead;
				if (oeFile != null) { tempRead = oeFile.ReadStream(ref temp, 1); }
				else { tempRead = ReadStream(ref temp, 1); }

				//if we read an extra char
				if (tempRead == 1)
				{
					//if it's the \n, deal with the end of line conversion
					if (temp[0] == 10) // \n
					{
						read = read - 1; //readjust the read amount, because this \r\n will be \n only
					}

					//return the stream bytes, so that future reads get any \n 
					if (oeFile != null) { oeFile.SeekStream(-1, SeekStart.Current); }
					else { SeekStream(-1, SeekStart.Current); }
				}
			}

			// for each \r\n, copy everything before the \r into the inArray.
			int startIndex = 0;
			int inArrayReported = 0;
			int cr;
			while ((cr = NextCRLFInByteArray(ref newArray, startIndex, read)) > -1)
			{
				int copyLength = cr - startIndex;

				Buffer.BlockCopy(newArray, startIndex, inArray, inArrayOffset, copyLength);
				inArrayOffset += copyLength;
				inArrayReported += copyLength;

				startIndex = cr + 1; //one to skip past the \r, the \n will be copied in the next copy
			}

			int finalLength = read - startIndex;
			Buffer.BlockCopy(newArray, startIndex, inArray, inArrayOffset, finalLength);
			inArrayReported += finalLength;

			return inArrayReported;
		}

		private int NextCRInByteArray(ref Byte[] inArray, int startIndex, int endIndex)
		{
			for (int i = startIndex; i < endIndex; i++)
			{
				if (inArray[i] == 13)
				{
					return i;
				}
			}
			return -1;
		}

		private int NextCRLFInByteArray(ref Byte[] inArray, int startIndex, int endIndex)
		{
			int cr;
			// A lone \r is passed over, so a later \r\n in the buffer is still found.
			while ((cr = NextCRInByteArray(ref inArray, startIndex, endIndex)) > -1)
			{
				if (cr + 1 < endIndex)
				{
					if (inArray[cr + 1] == 10)
					{
						return cr;
					}
				}
				startIndex = cr + 1;
			}
			return -1;
		}

		public override FileStream GetFileStream()
		{
			return null;
		}

		public override bool SupportsFileStream()
		{
			return false;
		}
	}
}
