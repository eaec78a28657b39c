namespace SystemMigration.Data.Models
{
    /// <summary>
    /// Either an offset from the start or a fixed date is set, so only that one is written.
    /// </summary>
    public class EventAlarm
    {
        /// <summary>
        /// Seconds from the start; negative is before it.
        /// </summary>
        public double? RelativeOffset { get; set; }
        public DateTime? AbsoluteDate { get; set; }
        public bool PlaySound { get; set; }
    }
}
