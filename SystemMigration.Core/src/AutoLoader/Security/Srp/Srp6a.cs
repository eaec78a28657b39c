using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace SystemMigration.Core.AutoLoader.Security.Srp;

/// <summary>
/// The SRP-6a values both sides of the pairing compute (RFC 5054 arithmetic with SHA-256; the
/// identity is empty, as the handshake exchanges no user name). Numbers are hashed as unsigned
/// big-endian bytes, padded to the length of N where RFC 5054 pads (k and u).
/// </summary>
public static class Srp6a
{
    public static byte[] Hash(params byte[][] parts)
    {
        return SHA256.HashData(parts.SelectMany(part => part).ToArray());
    }

    public static byte[] Bytes(BigInteger value)
    {
        return value.ToByteArray(isUnsigned: true, isBigEndian: true);
    }

    public static BigInteger Number(byte[] hash)
    {
        return new BigInteger(hash, isUnsigned: true, isBigEndian: true);
    }

    /// <summary>k = H(N | PAD(g))</summary>
    public static BigInteger Multiplier(BigInteger prime, BigInteger generator)
    {
        return Number(Hash(Bytes(prime), Pad(generator, prime)));
    }

    /// <summary>x = H(s | H(I | ":" | P))</summary>
    public static BigInteger PrivateKey(BigInteger salt, string password)
    {
        return Number(Hash(Bytes(salt), Hash(Encoding.UTF8.GetBytes(":" + password))));
    }

    /// <summary>u = H(PAD(A) | PAD(B))</summary>
    public static BigInteger Scrambler(BigInteger prime, BigInteger clientEphemeral, BigInteger serverEphemeral)
    {
        return Number(Hash(Pad(clientEphemeral, prime), Pad(serverEphemeral, prime)));
    }

    /// <summary>K = H(S)</summary>
    public static byte[] SessionKey(BigInteger premasterSecret)
    {
        return Hash(Bytes(premasterSecret));
    }

    /// <summary>M1 = H(H(N) xor H(g) | H(I) | s | A | B | K) (RFC 2945)</summary>
    public static byte[] ClientProof(KeyExchangeServerData server, BigInteger clientEphemeral, byte[] sessionKey)
    {
        var groupHash = Hash(Bytes(server.Prime)).Zip(Hash(Bytes(server.Generator)), (n, g) => (byte)(n ^ g)).ToArray();

        return Hash(groupHash, Hash(), Bytes(server.Salt), Bytes(clientEphemeral), Bytes(server.ServerEphemeral), sessionKey);
    }

    /// <summary>M2 = H(A | M1 | K)</summary>
    public static byte[] ServerProof(BigInteger clientEphemeral, byte[] clientProof, byte[] sessionKey)
    {
        return Hash(Bytes(clientEphemeral), clientProof, sessionKey);
    }

    private static byte[] Pad(BigInteger value, BigInteger prime)
    {
        var bytes = Bytes(value);
        var padded = new byte[Math.Max(Bytes(prime).Length, bytes.Length)];
        bytes.CopyTo(padded, padded.Length - bytes.Length);
        return padded;
    }
}
