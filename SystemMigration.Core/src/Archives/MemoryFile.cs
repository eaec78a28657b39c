/*
 * Serves a byte array held in memory as an archive file, with its attributes set at construction;
 * the modification time is the moment the object is built.
 */
using System;
using System.IO;
using DrasaZa;

namespace SystemMigration.Core.Archives
{
    internal class MemoryFile : File
    {
        readonly MemoryStream memStream;

        public MemoryFile(byte[] memoryData, string archiveURLString)
        {
            memStream = new MemoryStream(memoryData);

            fileAttr.Add(ArchiveURLKey, archiveURLString);
            fileAttr.Add(IsDirectoryKey, false);
            fileAttr.Add(ModTimeKey, Others.UnixEpochDateForDateTime(DateTime.Now));
            fileAttr.Add(NameKey, StringUtil.LastComponentWithDelimiter(archiveURLString, "/"));
            fileAttr.Add(LengthKey, (long)memoryData.Length);
        }

        // File interface

        public override bool OpenStream()
        {
            return true;
        }

        public override int ReadStream(ref byte[] inArray, int inArrayOffset, int count)
        {
            return memStream.Read(inArray, inArrayOffset, count);
        }

        public override bool SeekStream(long offset, SeekStart startLoc)
        {
            // The cast works because SeekStart's Begin, Current and End have the same values, 0 to
            // 2, as SeekOrigin's.
            memStream.Seek(offset, (SeekOrigin)startLoc);
            return true;
        }

        /// <summary>
        /// Closing does nothing and does not rewind, so reading the data a second time needs a
        /// SeekStream back to the start.
        /// </summary>
        public override void CloseStream()
        {
        }
    }
}
