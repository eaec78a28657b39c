using System.Globalization;
using System.Numerics;

namespace SystemMigration.Core.AutoLoader.Security.Srp;

/// <summary>
/// The hex text the key exchange carries its numbers in: unsigned, big-endian, upper-case.
/// </summary>
public static class SrpIntegerExtensions
{
    public static string ToHexString(this BigInteger value)
    {
        return Convert.ToHexString(value.ToByteArray(isUnsigned: true, isBigEndian: true));
    }

    /// <summary>
    /// Reads a hex line (either case, any length); a missing line (null) or other text throws
    /// FormatException.
    /// </summary>
    public static BigInteger ToSrpInteger(this string? hex)
    {
        if (hex is null)
        {
            throw new FormatException("The key exchange ends before an expected number");
        }

        return BigInteger.Parse("0" + hex.Trim(), NumberStyles.AllowHexSpecifier);
    }
}
