/*
 * Base for request objects that arrive as property-list dictionaries and send back a serialized
 * result. A request is read from a MuxerStream as a 4-byte length followed by that many bytes,
 * deserialized, and dispatched on its ID key to the matching subclass factory, which receives the
 * optional payload. Results are written length-prefixed on a MuxerStream or as raw bytes on a
 * plain Stream; subclasses supply the bytes through SerializedResult or replace the sending
 * entirely.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using DrasaZa;

namespace SystemMigration.Core.AutoLoader {
	public abstract class Rock {
		public abstract int RockID ();

		public static int ClassRockID ()
		{
			return -1;
		}

		public virtual bool ReturnsData ()
		{
			return true;
		}

		public virtual byte[] SerializedResult ()
		{
			return null;
		}

		/// <summary>
		/// Returns null on any read or parse failure. headerLength stays 0 unless the content is
		/// read, and then it holds the content length, not the 4 header bytes.
		/// </summary>
		public static Rock RockWithIncomingStream (MuxerStream stream, out int headerLength)
		{
			headerLength = 0;
			byte[] headerBytes;

			if ((headerBytes = stream.ReadDataOfLength (4)) == null) {
				Logging.Log ("Failed to read rock header");
				return null;
			}

			UInt32 rockLength = BitConverter.ToUInt32 (headerBytes, 0);
			// A length above int.MaxValue would turn negative when cast to int for the read.
			if (rockLength > int.MaxValue) {
				Logging.Log ("Invalid rock length {0}", rockLength);
				return null;
			}
			byte[] rockBytes;
			Logging.LogV ("Reading rock of length {0}", rockLength);

			if ((rockBytes = _ReadRockContent (stream, (int)rockLength)) == null) {
				Logging.Log ("Failed to read rock content");
				return null;
			}

			headerLength = (int)rockLength;
			return RockWithIncomingData (rockBytes);
		}

		// Reads the content in pieces so memory grows only with the data actually received.
		static byte[] _ReadRockContent (MuxerStream stream, int length)
		{
			// For example, 150000 bytes are read as 65536, 65536 and 18928, while a length of up
			// to 65536 takes a single read. A failed chunk discards all the content read so far
			// and returns null.
			const int kChunkLength = 64 * 1024;
			if (length <= kChunkLength)
				return stream.ReadDataOfLength (length);

			using (MemoryStream content = new MemoryStream ()) {
				while (content.Length < length) {
					byte[] chunk = stream.ReadDataOfLength ((int)Math.Min (kChunkLength, length - content.Length));
					if (chunk == null)
						return null;
					content.Write (chunk, 0, chunk.Length);
				}
				return content.ToArray ();
			}
		}
		
		/// <summary>
		/// Null means the data could not be parsed or has no ID; an ID that matches no known class
		/// yields an UnknownRock, so callers can tell the two cases apart.
		/// </summary>
		public static Rock RockWithIncomingData (byte[] data)
		{
			object plistObj = PListDeserialization.Deserialize (data);
			if (plistObj == null) {
				Logging.Log ("Couldn't deserialize data of length {0}", data.Length);
				return null;
			}

			if ((plistObj is Dictionary<string, object>) == false) {
				Logging.Log ("Cannot create rock from deserialized object: {0}", plistObj);
				return null;
			}

			Dictionary<string, object> rockDictionary = (Dictionary<string, object>)plistObj;
			if (rockDictionary.ContainsKey (kRockKey_ID) == false) {
				Logging.Log ("Action does not contain a action ID!");
				return null;
			}

			// The ID must deserialize as a long; the payload is passed as null when its key is
			// absent.
			long rockID = (long)rockDictionary [kRockKey_ID];
			object payload = null;
			if (rockDictionary.ContainsKey (kRockKey_Payload))
				payload = rockDictionary [kRockKey_Payload];

			if (rockID == SystemInfoRock.ClassRockID ()) {
				return SystemInfoRock.RockWithPayload (payload);
			} else if (rockID == ComponentRequestRock.ClassRockID ()) {
				return ComponentRequestRock.RockWithPayload (payload);
			} else if (rockID == ComponentSizeRock.ClassRockID ()) {
				return ComponentSizeRock.RockWithPayload (payload);
			} else if (rockID == DelegateRock.ClassRockID ()) {
				return DelegateRock.RockWithPayload (payload);
			} else if (rockID == PasscodeRock.ClassRockID ()) {
				return PasscodeRock.RockWithPayload (payload);
			} else if (rockID == LogRock.ClassRockID ()) {
				return LogRock.RockWithPayload (payload);
			} else if (rockID == TestRock.ClassRockID ()) {
				return TestRock.RockWithPayload (payload);
			} else if (rockID == WirelessInfoAction.ClassRockID ()) {
				return WirelessInfoAction.RockWithPayload (payload);
			} else if (rockID == PathInfoAction.ClassRockID ()) {
				return PathInfoAction.RockWithPayload (payload);
            } else if (rockID == CopyPathAction.ClassRockID ()) {
                return CopyPathAction.RockWithPayload (payload);
            }			

			Logging.Log ("Unknown rock id {0}", rockID);
			return new UnknownRock ();
		}

		/// <summary>
		/// Returns the number of result bytes written, or -1 when writing fails or the target is
		/// neither a MuxerStream nor a Stream.
		/// </summary>
		public virtual long SendResultOnStream (object stream)
		{
			if (stream is MuxerStream) {
				return _SendResultOnALStream ((MuxerStream)stream);
			} else if (stream is Stream) {
				return _SendResultOnNETStream ((Stream)stream);
			} else {
				Logging.Log ("SendResultOnStream: unknown type {0}", stream);
			}

			return -1;
		}

		long _SendResultOnALStream (MuxerStream stream)
		{
			// SerializedResult returns null by default, so a subclass that relies on this path
			// must override it.
			byte[] resultBytes = SerializedResult ();
			byte[] resultLengthBytes = BitConverter.GetBytes ((UInt32)resultBytes.Length);
			if (!stream.WriteData (ref resultLengthBytes)) {
				Logging.Log ("Error sending rock result length");
				return -1;
			}

			if (!stream.WriteData (ref resultBytes)) {
				Logging.Log ("Error sending rock result");
				return -1;
			}

			return resultBytes.Length;
		}

		long _SendResultOnNETStream (Stream stream)
		{
			byte[] resultBytes = SerializedResult ();
			try {
				stream.Write (resultBytes, 0, resultBytes.Length);
			} catch (Exception e) {
				Logging.Log ("Error sending result on .NET stream: {0}", e);
				return -1;
			}

			return resultBytes.Length;
		}

	    protected object _retryContext;

		static readonly string kRockKey_ID = "r";
		static readonly string kRockKey_Payload = "p";
	}
}
