/*
 * Supplies random BigInteger values built from a requested number of bytes.
 */
using System.Numerics;

namespace SystemMigration.Core.AutoLoader.Security.Srp
{
    public interface IRandomNumberGenerator
    {
        BigInteger GetRandomNumber(int byteCount);
    }
}
