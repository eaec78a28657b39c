/*
 * Lists four error codes stored as single bytes, with Unknown as the zero default.
 */
namespace SystemMigration.Core.AutoLoader.Security.Srp;

public enum ErrorCode : byte
{
    Unknown = 0,
    UnsupportedProtocolVersion = 1,
    UnexpectedFrame = 2,
    InvalidCredentials = 3
}
