/*
 * A stream that carries reads and writes, identified by Id; the archive writers send every record
 * through Write.
 */
namespace SystemMigration.Core.AutoLoader
{
    public interface IMuxerStream
    {
        uint Id { get; }

        int Read(byte[] buffer, int offset, int count);

        byte[] Read(int count);

        void Write(byte[] buffer, int offset, int count);

        void Close();

        IMuxerStream CreatePairedStream();
    }
}
