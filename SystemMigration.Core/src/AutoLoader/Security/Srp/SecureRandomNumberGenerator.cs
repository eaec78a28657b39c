using System.Numerics;
using System.Security.Cryptography;

namespace SystemMigration.Core.AutoLoader.Security.Srp;

/// <summary>
/// Random numbers from the system's cryptographic random source.
/// </summary>
public class SecureRandomNumberGenerator : IRandomNumberGenerator
{
    public BigInteger GetRandomNumber(int byteCount)
    {
        return new BigInteger(RandomNumberGenerator.GetBytes(byteCount), isUnsigned: true);
    }
}
