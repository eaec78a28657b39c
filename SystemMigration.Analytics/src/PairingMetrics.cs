/*
 * Pairing duration, optional discovery time and result, read by ForPairingMetrics.
 */
namespace SystemMigration.Analytics {
    public class PairingMetrics {
        public int DurationSeconds { get; set; }
        public int? BtDiscoveryTimeMs { get; set; }
        public PairingResult Result { get; set; }
    }
}
