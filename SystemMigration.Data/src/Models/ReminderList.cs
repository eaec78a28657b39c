namespace SystemMigration.Data.Models
{
    public class ReminderList
    {
        /// <summary>
        /// Copied from the folder name.
        /// </summary>
        public string? Name { get; set; }
        /// <summary>
        /// Item count of the source folder, which can exceed the number of items in Reminders.
        /// </summary>
        public int ReminderCount { get; set; }
        /// <summary>
        /// Lazy sequence, read from the source only when enumerated.
        /// </summary>
        public IEnumerable<Reminder>? Reminders { get; set; }
    }
}
