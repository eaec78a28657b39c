using System.Numerics;
using System.Security.Cryptography;

namespace SystemMigration.Core.AutoLoader.Security.Srp;

/// <summary>
/// The PC's side of SRP-6a (see Srp6a): the password is the pairing code the user typed. After
/// ComputeKeyExchange the session key and the client's proof are known.
/// </summary>
public class SrpClient
{
    private const int EphemeralByteCount = 32;

    private readonly string _password;
    private readonly IRandomNumberGenerator _random = new SecureRandomNumberGenerator();
    private BigInteger _clientEphemeral;

    public SrpClient(string password)
    {
        _password = password;
    }

    public byte[] SessionKey { get; private set; }

    public byte[] ClientProof { get; private set; }

    /// <summary>
    /// Answers the server's key exchange with A = g^a; a server ephemeral B with B % N == 0 or a
    /// scrambler u of 0 would give away the key and throws CryptographicException.
    /// </summary>
    public KeyExchangeClientData ComputeKeyExchange(KeyExchangeServerData server)
    {
        BigInteger prime = server.Prime;

        if (prime.IsZero || (server.ServerEphemeral % prime).IsZero)
        {
            throw new CryptographicException("The server's ephemeral is not valid");
        }

        BigInteger secret = _random.GetRandomNumber(EphemeralByteCount);
        _clientEphemeral = BigInteger.ModPow(server.Generator, secret, prime);

        BigInteger scrambler = Srp6a.Scrambler(prime, _clientEphemeral, server.ServerEphemeral);
        if (scrambler.IsZero)
        {
            throw new CryptographicException("The scrambling parameter is zero");
        }

        // S = (B - k * g^x) ^ (a + u * x) mod N, the base taken back into 0..N-1.
        BigInteger privateKey = Srp6a.PrivateKey(server.Salt, _password);
        BigInteger baseValue = (server.ServerEphemeral - Srp6a.Multiplier(prime, server.Generator) * BigInteger.ModPow(server.Generator, privateKey, prime)) % prime;
        if (baseValue.Sign < 0)
        {
            baseValue += prime;
        }

        SessionKey = Srp6a.SessionKey(BigInteger.ModPow(baseValue, secret + scrambler * privateKey, prime));
        ClientProof = Srp6a.ClientProof(server, _clientEphemeral, SessionKey);

        return new KeyExchangeClientData { ClientEphemeral = _clientEphemeral };
    }

    public bool VerifyServerProof(byte[] serverProof)
    {
        return CryptographicOperations.FixedTimeEquals(serverProof, Srp6a.ServerProof(_clientEphemeral, ClientProof, SessionKey));
    }
}
