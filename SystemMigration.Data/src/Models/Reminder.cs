namespace SystemMigration.Data.Models
{
    /// <summary>
    /// A task; dates it lacks are left null.
    /// </summary>
    public class Reminder
    {
        public string? Title { get; set; }
        public string? Notes { get; set; }
        public ReminderPriority Priority { get; set; }
        public DateComponents? StartDateComponents { get; set; }
        public DateComponents? DueDateComponents { get; set; }
        public bool Completed { get; set; }
        public DateTime? CompletedDate { get; set; }
        public List<EventAlarm> Alarms { get; } = new();
        public List<EventRecurrenceRule> RecurrenceRules { get; } = new();
    }

    // Values as chosen in Event.cs.
    public enum ReminderPriority
    {
        None = 0,
        High = 1,
        Low = 9
    }
}
