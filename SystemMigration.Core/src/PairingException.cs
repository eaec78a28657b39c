namespace SystemMigration.Core;

/// <summary>
/// Pairing with the Mac over Bluetooth failed (no such device, no migration service, a GATT call
/// refused).
/// </summary>
public class PairingException : Exception
{
    public PairingException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// The pairing handshake failed; Error says how (IncorrectPin: the code is not the Mac's).
/// </summary>
public class PairingHandshakeException : PairingException
{
    public PairingHandshakeException(PairingHandshakeError error, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Error = error;
    }

    public PairingHandshakeError Error { get; }
}
