/*
 * Answers a passcode request with a fixed property list whose "result" is 1. The result goes out
 * as a length prefix followed by the serialized bytes, on either a MuxerStream or a plain .NET
 * Stream.
 */
using System.Collections.Generic;
using System.IO;
using static DrasaZa.PListSerialization;

namespace SystemMigration.Core.AutoLoader
{
	public class PasscodeRock : Rock
	{
		public PasscodeRock()
		{
		}

		public static int ClassRockID()
		{
			return 23;
		}

		public override int RockID()
		{
			return ClassRockID();
		}

		public static PasscodeRock RockWithPayload(object payload)
		{
			return new PasscodeRock();
		}

		public override byte[] SerializedResult()
		{
			return SerializeToBytes(new Dictionary<string, object> { { "result", 1 } });
		}

		public override long SendResultOnStream(object stream)
		{
			byte[] serializedResultToSend = SerializedResult();
			// Anything that is not a MuxerStream is cast to Stream, so any other object type
			// throws InvalidCastException.
			if (stream is AutoLoader.MuxerStream)
			{
				return _SendResultOnALStream((AutoLoader.MuxerStream)stream, serializedResultToSend);
			}
			else
			{
				return _SendResultOnNETStream((Stream)stream, serializedResultToSend);
			}
		}

		private long _SendResultOnALStream(MuxerStream stream, byte[] serializedResultToSend)
		{
			// BitConverter.GetBytes on an int gives four bytes in the machine's byte order, and
			// these are written before the payload.
			byte[] bytes = System.BitConverter.GetBytes(serializedResultToSend.Length);
			stream.WriteData(ref bytes);
			stream.WriteData(ref serializedResultToSend);
			// The returned count leaves out the four-byte length prefix.
			return serializedResultToSend.Length;
		}

		private long _SendResultOnNETStream(Stream stream, byte[] serializedResultToSend)
		{
			byte[] bytes = System.BitConverter.GetBytes(serializedResultToSend.Length);
			stream.Write(bytes, 0, bytes.Length);
			stream.Write(serializedResultToSend, 0, serializedResultToSend.Length);
			return serializedResultToSend.Length;
		}
	}
}
