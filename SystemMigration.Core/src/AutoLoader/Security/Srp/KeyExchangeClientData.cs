using System.Numerics;
using System.Text;

namespace SystemMigration.Core.AutoLoader.Security.Srp;

public class KeyExchangeClientData
{
    /// <summary>
    ///     Client's ephemeral.
    /// </summary>
    public BigInteger ClientEphemeral { get; init; }

    /// <summary>
    ///     Serializes and returns this key exchange client data.
    /// </summary>
    /// <returns>Serialized key exchange client data.</returns>
    public byte[] Serialize()
    {
        // Serialize data:
        using var memory = new MemoryStream();

        // Disposing the writer flushes it before the buffer is copied. The copy still includes the
        // UTF-8 preamble the writer emits.
        using (var writer = new StreamWriter(memory, Encoding.UTF8))
        {
            // The payload is a single hex line holding the client ephemeral.
            writer.WriteLine(ClientEphemeral.ToHexString());
        }

        // Return the serialized memory as a byte array
        return memory.ToArray();
    }
}
