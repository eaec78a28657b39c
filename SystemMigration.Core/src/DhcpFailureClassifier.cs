namespace SystemMigration.Core;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Classifies a client's IPv4 address into a coarse bucket without exposing the exact IP.
/// </summary>
internal static class DhcpFailureClassifier
{
    /// <summary>
    /// Classifies the interface's IPv4 addresses.
    /// Returns null if any address lies in 192.168.2.x, "none" if the list is empty,
    /// otherwise the first matching bucket in the order APIPA, private-10,
    /// private-172.16, private-192.168, or "other".
    /// </summary>
    public static string? Classify(IReadOnlyList<byte[]> ipv4Addresses)
    {
        // Any address in 192.168.2.x yields null before the empty check; otherwise the first
        // matching bucket wins, so 169.254.x.x outranks a private address on the same interface.
        return ipv4Addresses.Any(bytes => bytes[0] == 192 && bytes[1] == 168 && bytes[2] == 2)
            ? null
            : ipv4Addresses.Count == 0
                ? "none"
                : ipv4Addresses.Any(b => b[0] == 169 && b[1] == 254)
                    ? "apipa"
                    : ipv4Addresses.Any(b => b[0] == 10)
                        ? "private-10"
                        : ipv4Addresses.Any(b => b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                            ? "private-172.16"
                            : ipv4Addresses.Any(b => b[0] == 192 && b[1] == 168)
                                ? "private-192.168"
                                : "other";
    }
}
