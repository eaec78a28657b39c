namespace SystemMigration.Core.Archives
{
    public enum SeekStart
    {
		Begin,
		Current,
		End
	}

    /// <summary>
    /// Base for archive formats; each format writes one entry per call to the caller's stream.
    /// </summary>
    public abstract class Archive {
		// Our shared null byte
		protected static byte[] sNullByte = new byte[1];

		// Abstract base-class
		public abstract long WriteFile(AutoLoader.IMuxerStream outStream, string path, bool isDir, string owner, string mode, File file);

        // If the archive format requires an EOF marker, return the bytes representing it
        public virtual long WriteEOF(AutoLoader.IMuxerStream outStream, long writtenSoFar)
        {
            return 0;
        }

		// Internal
		protected void _WriteBytes(AutoLoader.IMuxerStream outStream, ref byte[] bytes)
		{
			// A null array is written as one zero byte, so the length is taken before it is
			// swapped for the shared byte.
			var byteCount = bytes?.Length ?? 1;
			if (bytes == null) 
				bytes = sNullByte;
			_WriteBytes(outStream, ref bytes, byteCount);
		}

		/// <summary>
		/// Writes only the first length bytes, which lets a reused buffer be sent partly filled.
		/// </summary>
		protected void _WriteBytes(AutoLoader.IMuxerStream outStream, ref byte[] bytes, int length)
		{
			outStream.Write(bytes, 0, length);
		}
	}
}
