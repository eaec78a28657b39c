/*
 * Frame type tags stored as one byte; HandshakeFrame writes and reads this as each frame's leading
 * byte.
 */
namespace SystemMigration.Core.AutoLoader.Security.Srp;

public enum FrameType : byte
{
    None,
    ClientHello,
    KeyExchange,
    CertificateExchange,
    Abort,
    Error
}
