/*
 * Size, count, timings and exception count for one data type, turned into a componentMetrics
 * event; Source is not recorded there.
 */
namespace SystemMigration.Analytics {
    public class ComponentMetrics {
        public string Type { get; set; }
        public string Source { get; set; }
        public long Size { get; set; }
        public int Count { get; set; }
        public TimeSpan ExportTime { get; set; }
        public TimeSpan? TransferTime { get; set; }
        public int ExceptionCount { get; set; }
    }
}
