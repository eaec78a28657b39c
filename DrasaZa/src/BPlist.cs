/*
 * Parses a bplist00 binary property list, from a file or a byte array, into ordinary .NET objects.
 * Construction runs a fixed sequence. It checks the 8-byte magic word, then reads the 32-byte
 * trailer for the sizes and the root reference. It then decodes every object in order from byte 8
 * into a table of raw entries, and finally resolves references from the root into a nested tree
 * that RootObject returns. Arrays, sets and dictionaries are first stored as reference numbers and
 * become object collections only during resolution. A format problem ends construction with an
 * exception.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace DrasaZa
{
	// Reads binary property list (bplist00) files

	public class BPlist
	{
		/// <summary>
		/// Low-nibble values of a marker byte whose high nibble is 0; ReadObjectTable accepts only
		/// False and True.
		/// </summary>
		private enum BPlistMarkerType
		{
			Null  = 0x00,
			False = 0x08,
			True  = 0x09,
			Fill  = 0x0F
		};
		
		/// <summary>
		/// High-nibble values of each object's marker byte; the Empty entries have no decoder, so
		/// ReadObjectTable fails on them.
		/// </summary>
		private enum BPlistObjectType
		{
			BoolOrFill = 0x00,
			Integer    = 0x01,
			Real       = 0x02,
			Date       = 0x03,
			Data       = 0x04,
			AsciiString = 0x05,
			UnicodeString = 0x06,
			Empty1		= 0x07,
			Uid			= 0x08,
			Empty2		= 0x09,
			Array	    = 0x0A,
			Empty3		= 0x0B,
			Set			= 0x0C,
			Dict		= 0x0D,
			Empty4		= 0x0E,
			Empty5		= 0x0F
		};
		
		/// <summary>
		/// Decoded objects indexed by reference number, which is their position in the file.
		/// Collection entries hold List&lt;long&gt; or Dictionary&lt;long,long&gt; of references
		/// until ObjectForRef resolves them.
		/// </summary>
		private List<object> objectTable = new List<object>();
		/// <summary>
		/// Reference numbers on the current resolution path from the root, used by ObjectForRef to
		/// reject cycles.
		/// </summary>
		private HashSet<long> refsInProgress = new HashSet<long>();
		private object rootObject;
		
		/// <summary>
		/// Trailer values set by ReadTailer; the 8-byte ones are already in host order once it
		/// returns.
		/// </summary>
		private int softVersion;
		private int offsetIntSize;
		private int offsetRefSize;
		private long numberOfObjects;
		private long topObject;
		private long offsetTableOffset;
		
		public BPlist(string path)
		{
			if(!File.Exists(path))
			{
				throw new FileNotFoundException();
			}
			
			FileStream fs = File.Open(path, FileMode.Open, FileAccess.Read);
			
			_InitWithStream(fs);
		}
		
		public BPlist(byte[] plistBytes)
		{
			MemoryStream ms = new MemoryStream(plistBytes);
			
			_InitWithStream(ms);
		}
		
		/// <summary>
		/// Order matters here. ReadTailer supplies the reference size, object count and root index
		/// that ReadObjectTable and ObjectForRef depend on. It also leaves the stream just after
		/// the magic word, where the first object starts.
		/// </summary>
		private void _InitWithStream(Stream stream)
		{
			ReadMagicWord(stream);
			
			ReadTailer(stream);

			if(!ReadObjectTable(stream))
			{
				stream.Close();
				throw new Exception("Unexpected End Of File");
			}	

			rootObject = ObjectForRef( topObject);
					
			
			// Once the tree is resolved the raw table is released; RootObject returns only the
			// resolved tree.
			objectTable = null;
			
			stream.Close();
		}

		private void ReadMagicWord(Stream fs)
		{
			byte[] magicWordBuffer = new byte[8];
			if(fs.Read(magicWordBuffer, 0, 8) != 8)
			{
				fs.Close();
				throw new Exception("Unexpected End Of File");
			}
				
			//verify the file begins with the correct magic number
			string magicWordStr = Encoding.ASCII.GetString(magicWordBuffer);
			// The comparison is exact, so any other 8-byte header is rejected.
			if(!magicWordStr.Equals("bplist00"))
			{
				fs.Close();
				throw new Exception("File is not bplist00");
			}
		}

		/// <summary>
		/// Besides the version and the two size bytes, it stores the object count, root index and
		/// offset-table position. Objects are later read one after another from byte 8.
		/// </summary>
		private void ReadTailer(Stream fs)
		{
			//the tailer is the last 32 bytes of the file
			//it contains size information about the objects contained in the file
					
			fs.Seek(-32, SeekOrigin.End);
			byte[] tailerBuffer = new byte[32];
			fs.Read(tailerBuffer, 0, 32);
			
			//5 bytes, unused
			
			//1 byte - version
			softVersion = (int)tailerBuffer[5];
			
			//1 byte - size of offset ints in the offset table
			offsetIntSize = (int)tailerBuffer[6];
			
			//1 byte - size of object refs throughout the file
			offsetRefSize = (int)tailerBuffer[7];
			
			//8 bytes - number of objects in the plist
			numberOfObjects = BitConverter.ToInt64(tailerBuffer, 8);
			
			//8 bytes - the top-level object
			topObject = BitConverter.ToInt64(tailerBuffer, 16);
			
			//8 bytes - the file offset to the beginning of the object table
			offsetTableOffset = BitConverter.ToInt64(tailerBuffer, 24);
			
			//they are big-endian, swap as necessary
			numberOfObjects = Swap64(numberOfObjects);
			// BitConverter reads these in machine order, and the swap is applied unconditionally,
			// which gives the big-endian value on a little-endian machine.
			topObject = Swap64(topObject);
			offsetTableOffset = Swap64(offsetTableOffset);
					
			//return back to the start of the file
			fs.Seek(8, SeekOrigin.Begin);
		}
		
		/// <summary>
		/// Returns the resolved tree, made of: bool, long, float or double, DateTime, byte[],
		/// string (UIDs included), List&lt;object&gt; for arrays and sets, and
		/// Dictionary&lt;object,object&gt; for dictionaries.
		/// </summary>
		public object RootObject()
		{
			return rootObject;
		}
		
		/// <summary>
		/// Recursively replaces reference lists and maps with resolved collections; all other
		/// entries are returned as stored. Example: if 0 holds [1,2], 1 holds "a" and 2 holds true,
		/// ref 0 resolves to ["a", true].
		/// </summary>
		private object ObjectForRef(long refNum)
		{	
			// Out-of-range references fail here, and so does a reference already on the current
			// path. For example, if 0 holds [1] and 1 holds [0], resolution throws when 1 asks for
			// 0 again. A value shared by two siblings is allowed because its number is removed
			// once it resolves.
			if(refNum < 0 || refNum >= objectTable.Count || !refsInProgress.Add(refNum))
			{
				throw new Exception("Invalid object reference");
			}
			
			object objectRef = objectTable[(int)refNum];
			object result = objectRef;
			
			if(objectRef is List<long>)
			{
				List<object> array = new List<object>();
				foreach(var entry in (List<long>)objectRef)
				{
					array.Add(ObjectForRef(entry));
				}
				result = array;
			}
			else if(objectRef is Dictionary<long, long>)
			{
				var dict = new Dictionary<object, object>();
				var dictRef = (Dictionary<long, long>)objectRef;
				foreach(var entry in dictRef.Keys)
				{
					long value = dictRef[entry];
					// Two keys that resolve to equal objects make Dictionary.Add throw.
					dict.Add(ObjectForRef(entry), ObjectForRef(value));
				}
				result = dict;
			}

			refsInProgress.Remove(refNum);
			return result;
		}

		/// <summary>
		/// True when count items of bytesPerItem bytes each fit in the bytes left after the current
		/// position. Dividing instead of multiplying keeps huge counts from overflowing. Example:
		/// with 100 bytes left and 4-byte items, counts 0 to 25 pass.
		/// </summary>
		private static bool CountFits(Stream fs, long count, long bytesPerItem)
		{
			return count >= 0 && count <= (fs.Length - fs.Position) / bytesPerItem;
		}

		/// <summary>
		/// Decodes numberOfObjects objects back to back. Each object's high nibble picks the
		/// decoder, and the full marker is passed on in otByte for its low nibble. Returns false on
		/// an unsupported type or a short read, which the caller turns into an exception.
		/// </summary>
		private bool ReadObjectTable(Stream fs)
		{
			if(offsetRefSize != 1 && offsetRefSize != 2 && offsetRefSize != 4 && offsetRefSize != 8)
				return false;
			
			// Every object takes at least its marker byte, so a count larger than the remaining
			// bytes cannot be valid.
			if(!CountFits(fs, numberOfObjects, 1) || topObject < 0 || topObject >= numberOfObjects)
				return false;
			
			for(long i = 0; i < numberOfObjects; i++)
			{			
				int otByte = fs.ReadByte();
				// Example: 0x5A is type 5 (AsciiString) with length 10, and 0x09 is type 0 with
				// low nibble 9, i.e. true.
				BPlistObjectType bplobjType = (BPlistObjectType)((otByte & 0xF0) >> 4);
				
				switch(bplobjType)
				{
					case BPlistObjectType.BoolOrFill:
						// Null (0x00) and fill (0x0F) markers are not accepted and end the parse.
						if(((otByte & 0x0F)) == (int)BPlistMarkerType.True)
							objectTable.Add(true);
						else if(((otByte & 0x0F)) == (int)BPlistMarkerType.False)
							objectTable.Add(false);
						else 
							return false;
						break;
						
					case BPlistObjectType.Integer:
					{
						object refValue = null;
						if(!ReadInt(fs, otByte, ref refValue))
							return false;
						
						objectTable.Add(refValue);
						break;
					}
						
					case BPlistObjectType.Real:
					{
						object refValue = null;
						if(!ReadReal(fs, otByte, ref refValue))
							return false;
						objectTable.Add(refValue);
						break;
					}

					case BPlistObjectType.Date:
					{
						object refValue = null;
						if(!ReadDate(fs, otByte, ref refValue))
							return false;
						objectTable.Add(refValue);
						break;
					}
						
					case BPlistObjectType.Data:
					{
						object refValue = null;
						if(!ReadData(fs, otByte, ref refValue))
							return false;
						
						objectTable.Add(refValue);
						break;
					}

					case BPlistObjectType.AsciiString:
					{
						object refValue = null;
						if(!ReadAsciiString(fs, otByte, ref refValue))
							return false;
						
						objectTable.Add(refValue);
						break;
					}

					case BPlistObjectType.UnicodeString:
					{
						object refValue = null;
						if(!ReadUnicodeString(fs, otByte, ref refValue))
							return false;
						
						objectTable.Add(refValue);
						break;
					}

					case BPlistObjectType.Uid:
					{
						object refValue = null;
						if(!ReadUID(fs, otByte, ref refValue))
							return false;
						
						objectTable.Add(refValue);
						break;
					}

					// Sets are stored and resolved exactly like arrays, so they come back as
					// List<object>.
					case BPlistObjectType.Array:
					case BPlistObjectType.Set:
					{
						object refValue = null;
						if(!ReadArray(fs, otByte, ref refValue))
							return false;
						objectTable.Add(refValue);
						break;
					}

					case BPlistObjectType.Dict:
					{
						object refValue = null;
						if(!ReadDictionary(fs, otByte, ref refValue))
							return false;
						objectTable.Add(refValue);
						break;
					}

					default:
						return false;
				}
			}
			
			return true;
		}
		
		/// <summary>
		/// Reads count key references followed by count value references, then pairs them by
		/// position. Example with count 2 and 1-byte references: bytes 03 04 07 08 give 3→7 and
		/// 4→8. Duplicate key references make Dictionary.Add throw.
		/// </summary>
		private bool ReadDictionary(Stream fs, int otByte, ref object value)
		{
			long count = otByte & 0xF;
			
			// A low nibble of 0xF means the real count follows as an integer object; for example,
			// 0x10 0x20 gives a count of 32. The array, string and data readers use the same
			// scheme.
			if(count == 0xf)
			{
				int anotherByte = fs.ReadByte();
				object refValue = null;
				if(!ReadInt(fs, anotherByte, ref refValue))
					return false;
				
				count = (long)refValue;
			}

		
			// Each entry needs two references, one for the key and one for the value.
			if(!CountFits(fs, count, 2L * offsetRefSize))
				return false;
		
			List<long> keys = new List<long>();
			List<long> values = new List<long>();

			
			byte[] refBuffer = new byte[offsetRefSize];
			for(int i = 0; i < count*2; i++)
			{
				long refNr = 0;
				if(fs.Read(refBuffer, 0, offsetRefSize) != offsetRefSize)
				{
					return false;
				}
				
				// References are big-endian integers of offsetRefSize bytes; ReadObjectTable has
				// already limited that size to 1, 2, 4 or 8.
				switch(offsetRefSize)
				{
					case 4:
						refNr = BitConverter.ToInt32(refBuffer, 0);               
						refNr = Swap32((int)refNr);
						break;
					case 2:
						refNr = BitConverter.ToInt16(refBuffer, 0);		
						refNr = Swap16((short)refNr);
						break;
					case 1:
						refNr = refBuffer[0];				
						break;
					case 8:
						refNr = BitConverter.ToInt64(refBuffer, 0);            
						refNr = Swap64(refNr);
						break;
				}
				
				if(i < count)
				{
					keys.Add(refNr);
				}
				else
				{
					values.Add(refNr);
				}
			}
			
			Dictionary<long, long> dict = new Dictionary<long, long>();
			for(int i = 0; i < count; i++)
			{
				dict.Add(keys[i], values[i]);
			}
			
			value = dict;
			return true;
		}

		/// <summary>
		/// Returns a List&lt;long&gt; of element references in file order, which ObjectForRef later
		/// turns into objects.
		/// </summary>
		private bool ReadArray(Stream fs, int otByte, ref object value)
		{
			long count = otByte & 0xF;
			if(count == 0xf)
			{
				int anotherByte = fs.ReadByte();
				object refValue = null;
				if(!ReadInt(fs, anotherByte, ref refValue))
					return false;
				
				count = (long)refValue;
			}
			
			if(!CountFits(fs, count, offsetRefSize))
				return false;
			
			List<long> array = new List<long>();
			
			//one object reference per element
			byte[] refBuffer = new byte[offsetRefSize];
			for(int i = 0; i < count; i++)
			{
				long refNr = 0;
				if(fs.Read(refBuffer, 0, offsetRefSize) != offsetRefSize)
				{
					return false;
				}
				
				switch(offsetRefSize)
				{
					case 4:
						refNr = BitConverter.ToInt32(refBuffer, 0);               
						refNr = Swap32((int)refNr);
						break;
					case 2:
						refNr = BitConverter.ToInt16(refBuffer, 0);		
						refNr = Swap16((short)refNr);
						break;
					case 1:
						refNr = refBuffer[0];				
						break;
					case 8:
						refNr = BitConverter.ToInt64(refBuffer, 0);            
						refNr = Swap64(refNr);
						break;
				}
				
				array.Add(refNr);
			}
			
			value = array;
			return true;
		}
		
		/// <summary>
		/// count is in UTF-16 code units of two big-endian bytes each. Each pair is swapped so that
		/// Encoding.Unicode, which is little-endian, can decode it. Example: 00 41 becomes 41 00,
		/// giving "A".
		/// </summary>
		private bool ReadUnicodeString(Stream fs, int otByte, ref object value)
		{	
			long count = otByte & 0xF;
			if(count == 0xf)
			{
				int anotherByte = fs.ReadByte();
				object refValue = null;
				if(!ReadInt(fs, anotherByte, ref refValue))
					return false;
				
				count = (long)refValue;
			}
			
			if(!CountFits(fs, count, 2))
				return false;
			
			int lengthInBytes = (int)count*2;
			byte[] stringBuffer = new byte[lengthInBytes];
			if(fs.Read(stringBuffer, 0, lengthInBytes) != lengthInBytes)
			{
				return false;
			}
			
			//Convert from big endian to little endian
			for(int i = 0; i < count; i++)
			{
				byte tempByte = stringBuffer[i*2];
				stringBuffer[i*2] = stringBuffer[i*2+1];
				stringBuffer[i*2+1] = tempByte;
			}
			
			value = Encoding.Unicode.GetString(stringBuffer);
			return true;
		}

		/// <summary>
		/// The bytes are decoded as UTF-8, which leaves ASCII bytes unchanged.
		/// </summary>
		private bool ReadAsciiString(Stream fs, int otByte, ref object value)
		{	
			long count = otByte & 0xF;
			if(count == 0xf)
			{
				int anotherByte = fs.ReadByte();
				object refValue = null;
				if(!ReadInt(fs, anotherByte, ref refValue))
					return false;
				
				count = (long)refValue;
			}
			
			if(!CountFits(fs, count, 1))
				return false;
			
			byte[] stringBuffer = new byte[count];
			if(fs.Read(stringBuffer, 0, (int)count) != count)
			{
				return false;
			}
			
			value = Encoding.UTF8.GetString(stringBuffer);
			return true;
		}
		
		/// <summary>
		/// Returns the raw bytes as a byte[] of exactly count bytes.
		/// </summary>
		private bool ReadData(Stream fs, int otByte, ref object value)
		{		
			long count = otByte & 0xF;		
			if(count == 0xf)
			{
				int anotherByte = fs.ReadByte();
				object refValue = null;
				if(!ReadInt(fs, anotherByte, ref refValue))
					return false;
				
				count = (long)refValue;
			}
			
			if(!CountFits(fs, count, 1))
				return false;
			
			byte[] data = new byte[count];
			if(fs.Read(data, 0, (int)count) != count)
			{
				return false;
			}
			
			value = data;
			return true;
		}
		
		/// <summary>
		/// Always boxes a long, which callers rely on when they unbox the result with (long).
		/// Lengths above 8 bytes fail. Example: marker 0x11 with bytes 01 00 yields 256.
		/// </summary>
		private bool ReadInt(Stream fs, int otByte, ref object value)
		{
			//length is 2^n, where n is the number found in the 4 low-order bits of otByte.
			int len = otByte & 0xF;
			
			if(len > 3)
				return false;
			
			if(len == 0)
			{
				value = (long)fs.ReadByte();
			}
			else if(len == 1)
			{
				int bLen = 2;
				byte[] buffer = new byte[bLen];
				if(fs.Read(buffer, 0, bLen) != bLen)
					return false;
				
				value = BitConverter.ToInt16(buffer, 0);
				value = (long)(ushort)Swap16((short)value); // 2- and 4-byte ints are unsigned
			}
			else if(len == 2)
			{
				int bLen = 4;
				byte[] buffer = new byte[bLen];
				if(fs.Read(buffer, 0, bLen) != bLen)
					return false;
				
				value = BitConverter.ToInt32(buffer, 0);
				value = (long)(uint)Swap32((int)value);
			}
			else if(len == 3)
			{
				int bLen = 8;
				byte[] buffer = new byte[bLen];
				if(fs.Read(buffer, 0, bLen) != bLen)
					return false;
				
				value = BitConverter.ToInt64(buffer, 0);
				value = Swap64((long)value);
			}
			
			return true;
		}
		
		/// <summary>
		/// The result is a boxed double for the 1- and 8-byte forms and a boxed float for the
		/// 4-byte form.
		/// </summary>
		private bool ReadReal(Stream fs, int otByte, ref object value)
		{
			//length is 2^n, where n is the number found in the 4 low-order bits of otByte.
			int len = otByte & 0xF;
			
			if(len > 3)
				return false;
			else if(len == 0)
			{
				value = (double)fs.ReadByte();
			}
			else
			{
				// Nibble 2 reads a 4-byte float, any other nonzero length an 8-byte double, reversed
				// into little-endian order for BitConverter.
				int bLen = len == 2 ? 4 : 8;
				byte[] buffer = new byte[bLen];
				if(fs.Read(buffer, 0, bLen) != bLen)
					return false;
					
				byte[] bufferReversed = new byte[bLen];
				for(int i = 0; i < bLen; i++)
				{
					bufferReversed[bLen-i-1] = buffer[i];
				}
					
				value = bLen == 4 ? BitConverter.ToSingle(bufferReversed, 0) : BitConverter.ToDouble(bufferReversed, 0);
			}
			
			return true;
		}
		
		/// <summary>
		/// Only the 0x33 marker is accepted. The value is a big-endian double of seconds relative
		/// to 2001-01-01 UTC, converted through Others.DateTimeForJan0101Epoch.
		/// </summary>
		private bool ReadDate(Stream fs, int otByte, ref object value)
		{
			if((otByte & 0xF) != 0x3)
			{		
				return false;
			}
			
			int bLen = 8; //date encoded as double
			byte[] buffer = new byte[bLen];
			byte[] bufferReversed = new byte[bLen];
			
			if(fs.Read(buffer, 0, bLen) != bLen)
				return false;
			
			for(int i = 0; i < bLen; i++)
			{
				bufferReversed[bLen-i-1] = buffer[i];
			}
			
			double dateInSec = BitConverter.ToDouble(bufferReversed, 0);
			value = Others.DateTimeForJan0101Epoch(dateInSec);
			return true;
		}
			
		/// <summary>
		/// A UID whose low nibble is n spans n+1 bytes and is returned as uppercase hex without
		/// separators: bytes 01 2A give "012A".
		/// </summary>
		private bool ReadUID(Stream fs, int otByte, ref object value)
		{
			int bLen = (otByte & 0xf) + 1;
			byte[] buffer = new byte[bLen];

			if(fs.Read(buffer, 0, bLen) != bLen)
				return false;

			value = BitConverter.ToString(buffer).Replace("-", "");
			return true;
		}
		
		/// <summary>
		/// Reverses byte order: 0x0102030405060708 becomes 0x0807060504030201. The top mask needs
		/// unchecked because it exceeds long.MaxValue.
		/// </summary>
		private long Swap64(long value)
		{
			return (((value >> 56) & 0x00000000000000FF) | ((value >> 40) & 0x000000000000FF00) | 
					((value >> 24) & 0x0000000000FF0000) | ((value >> 8) & 0x00000000FF000000) | 
					((value << 56) & unchecked((long)0xFF00000000000000)) | ((value << 40) & 0x00FF000000000000) | 
					((value << 24) & 0x0000FF0000000000) | ((value << 8) & 0x000000FF00000000));
		}
		
		/// <summary>
		/// Mixing the uint mask 0xFF000000 with int values widens the expression to long, and the
		/// cast keeps the low 32 bits. Example: 0x01020304 becomes 0x04030201.
		/// </summary>
		private int Swap32(int value)
		{
			return (int)(((value >> 24) & 0x00000000FF) | ((value >> 8) & 0x000000FF00) | 
					((value << 24) & 0xFF000000) | ((value << 8) & 0x0000FF0000));
		}

		/// <summary>
		/// The arithmetic runs in int, and the masks keep two bytes, so 0x0100 becomes 0x0001.
		/// </summary>
		private short Swap16(short value)
		{
				return (short)(((value >> 8) & 0x00FF) | ((value << 8) & 0xFF00));
		}
	}
}
