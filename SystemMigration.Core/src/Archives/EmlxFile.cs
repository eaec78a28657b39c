/*
 * Wraps another archive file as an emlx-style message: a decimal length line, then the wrapped
 * message bytes, then a property-list footer holding the message flags and, when given, a remote
 * ID. The constructor measures the header and footer, generating the footer once just to get its
 * length, and stores the total length. OpenStream resolves the wrapped file's exact size when it
 * is only estimated, builds the header and footer bytes and opens the wrapped stream. ReadStream
 * then walks one offset through header, body and footer in that order, and CloseStream closes the
 * wrapped stream and clears the buffers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using static DrasaZa.Logging;
using static DrasaZa.PListSerialization;
using SMNativeUtils;

namespace SystemMigration.Core.Archives
{
	// could maybe subclass a generic emlx stream file, and make this outlook one subclass of that
	public class EmlxFile : File
	{
		private readonly File underlyingEML = null;

		private readonly ulong messageAttributes = 0;
		private readonly String remoteID = null;

		/// <summary>
		/// underlyingEMLLength is the size reported at construction and drives the stream layout;
		/// underlyingEMLTransformedLength is the size found in OpenStream and is the number written
		/// into the header text.
		/// </summary>
		private readonly long underlyingEMLLength = 0L;
		private long underlyingEMLTransformedLength = 0L;
		private readonly long headerLength = 0L;
		private readonly long footerLength = 0L;

		/// <summary>
		/// Position within the combined header, body and footer; -1 while closed.
		/// </summary>
		private Int64 offset = -1;
		private byte[] headerBytes = null;
		private byte[] footerBytes = null;

		#region Constructor
		public EmlxFile(File underlyingEML, ulong attributes, String remoteID, String fileURLString)
		{
			this.underlyingEML = underlyingEML;
			fileAttr[ModTimeKey] = underlyingEML.GetModTime();
			this.messageAttributes = attributes;
			this.remoteID = remoteID;

			this.underlyingEMLLength = underlyingEML.GetFileSize();

			//header wll have length of the message
			this.headerLength = Encoding.UTF8.GetByteCount(underlyingEMLLength.ToString()+"\n");

			//footer will probably be constant length
			//generate it just to get it's length
			byte[] plistData = GeneratePlistFooter();
			this.footerLength = plistData.Length;

			// For example a 1234-byte message gives the 5-byte header "1234\n", so the total is 5
			// + 1234 + the footer's length.
			fileAttr[LengthKey] = headerLength + underlyingEMLLength + footerLength;
			fileAttr[ArchiveURLKey] = fileURLString;
		}
		#endregion

		#region Stream Functions
		public override Boolean OpenStream()
		{

			MemoryWatch.CheckIn();

			offset = 0;
			// An estimated size is made exact before any bytes are produced; if that fails the
			// open returns false and the wrapped stream is left unopened.
			if (underlyingEML.IsSizeEstimated())
			{
				Boolean exact = underlyingEML.CalculateExactSize();
				if (!exact)
				{
					return false;
				}
				underlyingEMLTransformedLength = underlyingEML.GetFileSize();
			}
			else
			{
				underlyingEMLTransformedLength = underlyingEMLLength;
			}

			if (headerBytes == null)
			{
				String headerString = underlyingEMLTransformedLength.ToString()+"\n";
				var headerCount = Encoding.UTF8.GetByteCount(headerString);
				// Left-padding with '0' to the length measured in the constructor keeps the header
				// exactly headerLength bytes: if "1300\n" was measured and the exact size is 998,
				// "998\n" becomes "0998\n".
				headerString = headerString.PadLeft((int)headerLength, '0');
				headerBytes = Encoding.UTF8.GetBytes(headerString);
			}

			if (footerBytes == null)
			{
				footerBytes = GeneratePlistFooter();
			}

			return underlyingEML.OpenStream();
		}

		private byte[] GeneratePlistFooter()
		{
			var footerDict = new Dictionary<string, object>();
			footerDict["flags"] = messageAttributes;
			if (remoteID != null)
			{
				footerDict["remote-id"] = remoteID;
			}

			return SerializeToBytes(footerDict, true);
		}

		public override int ReadStream(ref byte[] inArray, int inArrayOffset, int inArrayToWrite)
		{
			if (IsDirectory()) { return 0; }
			// Once the offset reaches the total file size, further reads return 0.
			if (this.offset == GetFileSize()) { return 0; }

			//we are reading the header
			long headerRemaining = headerLength - offset;
			if (headerRemaining > 0)
			{
				// The header starts at offset 0, so this index equals the current offset.
				int headerReadOffset = (int)(headerLength - headerRemaining);
				int headerToRead = (int)(headerRemaining > inArrayToWrite ? inArrayToWrite : headerRemaining);

				Buffer.BlockCopy(this.headerBytes, headerReadOffset, inArray, inArrayOffset, headerToRead);

				inArrayOffset += headerToRead;
				offset += headerToRead;

				// Returns early once the write position reaches the requested count.
				if (inArrayOffset == inArrayToWrite) { return inArrayOffset; }
				if (offset < headerRemaining) { return inArrayOffset; }
			}

			//normally we read the underlying EML
			long emlRemaining = this.underlyingEMLLength - (offset - headerLength);
			// Body bytes left are measured from the end of the header.
			if (emlRemaining > 0)
			{
				int inArrayRemainingToWrite = inArrayToWrite - inArrayOffset;
				int emlToWrite = (int)(emlRemaining > inArrayRemainingToWrite ? inArrayRemainingToWrite : emlRemaining);

				int reported = 0;
				int amtRead = 0;
				// A WindowsTextFile is read through TransformStream, where amtRead is the bytes
				// placed in inArray and reported is the bytes consumed from the source. The offset
				// advances by the consumed count, so body accounting follows the source size while
				// the caller's position follows the written size.
				if (this.underlyingEML as WindowsTextFile != null)
				{
					WindowsTextFile wtfEML = (WindowsTextFile)this.underlyingEML;
					amtRead = wtfEML.TransformStream(ref inArray, inArrayOffset, emlToWrite, out reported);
				}
				else
				{
					amtRead = reported = underlyingEML.ReadStream(ref inArray, inArrayOffset, emlToWrite);
				}
				inArrayOffset += amtRead;
				offset += reported;

				if (inArrayOffset == inArrayToWrite) { return inArrayOffset; }
				if (offset < headerLength + underlyingEMLLength) { return inArrayOffset; }
			}

			//now read any stuff remaining from the footer
			int footerRemaining = (int)(this.footerLength - (offset - headerLength - underlyingEMLLength));
			// The footer position is whatever lies past header and body; footerReadOffset then
			// counts back from the end of footerBytes.
			if (footerRemaining > 0)
			{
				int inArrayRemainingToWrite = inArrayToWrite - inArrayOffset;

				//this is the index in the footerBytes that we need to start copying to inArray
				int footerReadOffset = this.footerBytes.Length - footerRemaining;

				int footerToRead = (footerRemaining > inArrayRemainingToWrite ? inArrayRemainingToWrite : footerRemaining);
				
				Buffer.BlockCopy(footerBytes, footerReadOffset, inArray, inArrayOffset, footerToRead);

				inArrayOffset += footerToRead;
				offset += footerToRead;
			}

			return inArrayOffset;
		}

		public override Boolean SeekStream(long offset, SeekStart startLoc)
		{
			// Seeking is not supported; every call throws.
			throw new Exception("SMExmlFile cannot seek");
		}

		public override void CloseStream()
		{
			// Clearing the header and footer makes the next OpenStream rebuild them from the exact
			// size known at that time.
			this.underlyingEML.CloseStream();
			this.headerBytes = null;
			this.footerBytes = null;
			this.offset = -1;
		}
		#endregion
	}
}
