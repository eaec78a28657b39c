/*
 * Maps a hardware model name to a finish-setup image type.
 */
using System;

namespace SystemMigration.Ui
{
    public static class FinishSetupImageTypeParser
    {
        public static FinishSetupImageType FromHardwareModelName(string hardwareModelName)
        {
            if (string.IsNullOrEmpty(hardwareModelName))
            {
                return FinishSetupImageType.MacBookPro;
            }

            // Spaces are removed and case is ignored, so "MacBook Air" matches MacBookAir and
            // "imac 24-inch" gives IMac. A null, empty or unmatched name gives MacBookPro.
            String spacelessModelName = hardwareModelName.Replace(" ", "").Trim();

            return spacelessModelName switch
            {
                var s when s.StartsWith("iMac", StringComparison.OrdinalIgnoreCase) => FinishSetupImageType.IMac,
                var s when s.StartsWith("MacBookAir", StringComparison.OrdinalIgnoreCase) => FinishSetupImageType.MacBookAir,
                _ => FinishSetupImageType.MacBookPro
            };
        }
    }
}
