namespace SystemMigration.Data.Models
{
    /// <summary>
    /// How a series repeats: every Interval units of Frequency, narrowed by the lists; empty lists
    /// narrow nothing. Without End the series does not end.
    /// </summary>
    public class EventRecurrenceRule
    {
        public int Interval { get; set; }
        public EventRecurrenceFrequency Frequency { get; set; }
        public List<EventRecurrenceDayOfWeek> DaysOfTheWeek { get; } = new();
        public List<int> DaysOfTheMonth { get; } = new();
        public List<int> MonthsOfTheYear { get; } = new();
        /// <summary>
        /// Which of the matching days count, 1 for the first and -1 for the last.
        /// </summary>
        public List<int> SetPositions { get; } = new();
        public EventRecurrenceEnd? End { get; set; }
    }

    /// <summary>
    /// A series ends after a count of occurrences or on a date; only one is set.
    /// </summary>
    public class EventRecurrenceEnd
    {
        public int? RecurrenceCount { get; set; }
        public DateTime? EndDate { get; set; }
    }

    public class EventRecurrenceDayOfWeek
    {
        public EventWeekDay DayOfWeek { get; set; }
    }

    // Values as chosen in Event.cs.
    public enum EventRecurrenceFrequency
    {
        Daily = 0,
        Weekly = 1,
        Monthly = 2,
        Yearly = 3
    }

    public enum EventWeekDay
    {
        Sunday = 1,
        Monday = 2,
        Tuesday = 3,
        Wednesday = 4,
        Thursday = 5,
        Friday = 6,
        Saturday = 7
    }
}
