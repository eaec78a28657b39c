/*
 * Abstract contract for a security layer over a Stream: set it up for a role, then move byte
 * arrays through it.
 */
using System.IO;

namespace SystemMigration.Core.AutoLoader {
	public abstract class ISecurityProvider {
		public abstract bool InitializeSecurityOnStream (Stream stream, SecurityRole role);
		public abstract bool ReadData (ref byte[] bytes, int length);
		public abstract bool WriteData (ref byte[] bytes);
		public abstract bool WriteData (ref byte[] bytes, int length);
		public abstract Stream _Stream ();
	}
}
