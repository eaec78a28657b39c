/*
 * Moves length-prefixed byte blocks over one logical channel, backed either by a pair of native
 * pipes or by an existing Stream. The first constructor creates the pipes and leaves the Stream
 * null; the second keeps the Stream, and each read and write checks for a null Stream to pick its
 * path. Reads come from the up pipe and writes go to the down pipe. The byte counters only grow,
 * through their _Add methods.
 */
using System;
using System.IO;
using System.Net.Sockets;

using SMCommTypesNative;
using DrasaZa;
using SMNativeUtils;
using CFoundation;

namespace SystemMigration.Core.AutoLoader {
	public class MuxerStream {
		public MuxerStream (uint streamID, String name)
		{
			_StreamID = streamID;
			_name = name;
			_UpStream = new SMPipe ();
			_DownStream = new SMPipe ();
			// Both constructors start the stream in Indirect mode.
			this.Mode = MuxerStreamMode.Indirect;
			if (_name == null)
				_name = "Unnamed stream";
		}
		public MuxerStream (uint streamID, String name, Stream stream)
		{
			_StreamID = streamID;
			_name = name;
			_Stream = stream;
			this.Mode = MuxerStreamMode.Indirect;
		}

		public MuxerStreamMode Mode {
			get;
			set;
		}

		/// <summary>
		/// Returns exactly length bytes or null. A Stream that returns fewer bytes is read again
		/// until the buffer is full, and a zero-byte read counts as failure. A length of 0 returns
		/// an empty array.
		/// </summary>
		public byte[] ReadDataOfLength (int length)
		{
			if (length < 0) {
				Logging.Log ("Invalid read length in ReadDataOfLength {0}: {1}", _StreamID, length);
				return null;
			}
			byte[] bytes = new byte[length];

			try {
				if (_Stream == null) {
					if (!_UpStream.Read (ref bytes, 0, length))
                        throw new IOException (string.Format ("Failed to read from pipe: {0}: {1}", this, SMNativeUtilities.GetLastError ()));
				} else
				{
					int totalBytesRead = 0;
					int bytesRead = 0;
					while (totalBytesRead < length) {
						bytesRead = _Stream.Read (bytes, totalBytesRead, length - totalBytesRead);
						if (bytesRead <= 0)
                            throw new IOException (string.Format ("Failed to read from stream: {0}", this));
						totalBytesRead += bytesRead;
					}
				}
			} catch (Exception e) {
				Logging.Log ("Exception in ReadDataOfLength {0}: {1}", _StreamID, e);
				return null;
			}
			return bytes;
		}

		public bool WriteData (ref byte[] bytes)
		{
			return WriteData (ref bytes, 0, bytes.Length);
		}

		public bool WriteData (ref byte[] bytes, int offset, int length)
		{
			return WriteData (ref bytes, offset, length, true);
		}

		/// <summary>
		/// Unless includeHeader is false, the length goes out first as a 4-byte UInt32 in the
		/// machine's byte order, so 10 bytes are sent as 4 header bytes and then 10 data bytes. In
		/// this overload, errors are logged and reported as false rather than thrown.
		/// </summary>
		public bool WriteData (ref byte[] bytes, int offset, int length, bool includeHeader)
		{
			bool result = true;
			try {
				byte[] dataLength = BitConverter.GetBytes ((UInt32)length);

				if (_Stream == null) {
					if (includeHeader) {
						if (!_DownStream.Write (ref dataLength, 0, dataLength.Length))
							throw new IOException (string.Format ("Failed to write header to pipe: {0}: {1}", this, SMNativeUtilities.GetLastError ()));
					}
					if (!_DownStream.Write (ref bytes, offset, length))
						throw new IOException (string.Format ("Failed to write header to pipe: {0}: {1}", this, SMNativeUtilities.GetLastError ()));
				} else {
					try {
						if (includeHeader)
							_Stream.Write (dataLength, 0, dataLength.Length);
						_Stream.Write (bytes, offset, length);
					} catch (Exception e) {
						Logging.Log ("Exception in WriteData {0}: {1}", _StreamID, e);
						result = false;
					}
				}
			} catch (Exception e) {
				Logging.Log ("Exception in WriteData {0}: {1}", _StreamID, e);
				result = false;
			}
			return result;
		}

		public SMPipe _UpStream { get; }
		public SMPipe _DownStream { get; }
		public Stream _Stream { get; }
		public uint _StreamID { get; }
		public ulong RawBytesWritten { get; private set; }

		public void _AddRawBytesWritten (ulong rawBytesWritten)
		{
			RawBytesWritten = RawBytesWritten + rawBytesWritten;
		}

		public ulong RawBytesRead { get; private set; }

		public void _AddRawBytesRead (ulong rawBytesRead)
		{
			RawBytesRead = RawBytesRead + rawBytesRead;
		}

		public ulong MuxerOverheadBytes { get; private set; }

		public void _AddMuxerOverheadBytes (ulong muxerOverhead)
		{
			MuxerOverheadBytes = MuxerOverheadBytes + muxerOverhead;
		}

		readonly String _name;
	}
}
