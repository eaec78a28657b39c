namespace SystemMigration.Core
{
    /// <summary>
    /// Byte values are sent in pairing handshake frames, so they must not be renumbered.
    /// </summary>
    public enum PairingHandshakeError : byte
    {
        None = 0x00,
        Generic = 0x01,
        Network = 0x02,
        Security = 0x03,
        /// <summary>
        /// The SRP proofs did not agree: the code the user typed is not the Mac's.
        /// </summary>
        IncorrectPin = Security,
    }

    /// <summary>
    /// Frame type byte, sent over the wire.
    /// </summary>
    internal enum PairingHandshakeFrameType : byte
    {
        Data = 0x01,
        Response = 0x02
    }
}
