/*
 * Wraps a Stream with security: InitializeSecurityOnStream sets it up, and reads and writes then
 * report success as a bool.
 */
using System.IO;

namespace SystemMigration.Core.AutoLoader.Security
{
    public interface ISecurityProvider
    {
        void InitializeSecurityOnStream(Stream stream);

        bool ReadData(ref byte[] bytes, int length);

        bool WriteData(ref byte[] bytes);

        bool WriteData(ref byte[] bytes, int length);

        Stream GetStream();
    };
}
