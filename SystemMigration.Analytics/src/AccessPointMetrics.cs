/*
 * Access point scan and connect counts, durations and result, copied unrounded into an
 * accessPointMetrics event.
 */
namespace SystemMigration.Analytics {
    public class AccessPointMetrics {
        public int ScanCount { get; set; }

        public int ScanDurationSeconds { get; set; }

        public int ConnectDurationSeconds { get; set; }

        public string ConnectResult { get; set; }

        public int AttemptCount { get; set; }
    }
}
