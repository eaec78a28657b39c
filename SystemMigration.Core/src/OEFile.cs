/*
 * Exposes one Outlook Express message as an archive File, naming it from its folder and message
 * IDs and reading its content through a stream the message creates on OpenStream.
 */
using SMOESupport;
using DrasaZa;
using SystemMigration.Core.Archives;
using Resources = SystemMigration.Core.Resources;

namespace SystemMigration.Core
{
    public class OEFile : File
    {
        private readonly OEMessage message = null;
        private OEMessageStream stream = null;

        public OEFile(OEMessage message)
        {
            // A message 42 in folder 5 becomes 5-42.eml.
            string fileName = string.Format("{0}-{1}.eml",
                message.GetParentFolderId(), message.GetMessageID());
            fileAttr[LengthKey] = (long)message.GetLength();
            fileAttr.Add(IsDirectoryKey, false);
            fileAttr.Add(ModTimeKey, Others.UnixEpochDateForDateTime(System.DateTime.Now));
            fileAttr.Add(NameKey, fileName);

            this.message = message;
        }

        public override bool OpenStream()
        {
            stream = message.CreateStream();
            return (stream != null);
        }
        public override int ReadStream(ref System.Byte[] inArray, int inArrayOffset, int count)
        {
            return (int)stream.Read(ref inArray, inArrayOffset, count);
        }
        /// <summary>
        /// Requires an open stream. The field is cleared, so a later read needs OpenStream again.
        /// </summary>
        public override void CloseStream()
        {
            stream.Close();
            stream = null;
        }
        public override bool SeekStream(long offset, SeekStart startLoc)
        {
            // The offset is narrowed to int and the start location passed as uint.
            return stream.Seek((int)offset, (uint)startLoc);
        }
    }
}
