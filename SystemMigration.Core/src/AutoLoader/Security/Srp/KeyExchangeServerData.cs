using System.Numerics;
using System.Text;

namespace SystemMigration.Core.AutoLoader.Security.Srp;

/// <summary>
/// Server key exchange payload: four UTF-8 text lines, in the order prime, generator, salt, server
/// ephemeral.
/// </summary>
public class KeyExchangeServerData
{
    /// <summary>
    ///     SRP-1024 protocol prime.
    /// </summary>
    public BigInteger Prime { get; init; }

    /// <summary>
    ///     SRP-1024 protocol generator.
    /// </summary>
    public BigInteger Generator { get; init; }

    /// <summary>
    ///     Server's salt.
    /// </summary>
    public BigInteger Salt { get; init; }

    /// <summary>
    ///     Server's ephemeral.
    /// </summary>
    public BigInteger ServerEphemeral { get; init; }

    /// <summary>
    ///     Deserializes bytes into a
    ///     <see cref="KeyExchangeServerData" /> object.
    /// </summary>
    /// <param name="data">Serialized key exchange server data.</param>
    /// <returns>Key exchange server data object.</returns>
    public static KeyExchangeServerData Deserialize(byte[] data)
    {
        using var reader = new StreamReader(new MemoryStream(data), Encoding.UTF8);

        // The line order must match the sender exactly. A missing line gives null to ToSrpInteger,
        // so its handling of null decides what happens.
        var prime = reader.ReadLine().ToSrpInteger();
        var generator = reader.ReadLine().ToSrpInteger();
        var salt = reader.ReadLine().ToSrpInteger();
        var serverEphemeral = reader.ReadLine().ToSrpInteger();

        return new KeyExchangeServerData
        {
            Prime = prime,
            Generator = generator,
            Salt = salt,
            ServerEphemeral = serverEphemeral
        };
    }
}
