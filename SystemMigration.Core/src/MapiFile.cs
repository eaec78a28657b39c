/*
 * Exposes one Outlook MAPI message as an archive File. The constructor records its path, name,
 * size and the current time as attributes, and the stream methods read the message through
 * OutlookMessageCache once OpenStream succeeds.
 */
using SMOutlookSupport;
using DrasaZa;
using Resources = SystemMigration.Core.Resources;
using System;
using SystemMigration.Core.Archives;

namespace SystemMigration.Core
{
    public class MapiFile : File
    {
        protected OutlookMapiMessage message;
        protected EMLStream messageStream;

        public MapiFile(OutlookMapiMessage message)
        {
            this.message = message;
            fileAttr.Add(ArchiveURLKey, message.path);
            fileAttr.Add(IsDirectoryKey, message.isFolder);
            // The modification time is the moment of wrapping, not a date taken from the message.
            fileAttr.Add(ModTimeKey, Others.UnixEpochDateForDateTime(DateTime.Now));
            fileAttr.Add(NameKey, Strings.LastComponentWithDelimiter(message.path, "/"));
            fileAttr.Add(LengthKey, (long)message.length);
        }

        public override bool OpenStream()
        {
            messageStream = OutlookMessageCache.StreamForMessage(message);
            return (messageStream != null);
        }

        public override int ReadStream(ref System.Byte[] inArray, int offset, int count)
        {
            return messageStream.Read(ref inArray, offset, count);
        }

        public override bool SeekStream(long offset, SeekStart startLoc)
        {
            // The offset is cast to int, and success is reported without checking the stream.
            messageStream.Seek((int)offset, startLoc);
            return true;
        }

        public override void CloseStream()
        {
            messageStream = null;
        }

    }
}
