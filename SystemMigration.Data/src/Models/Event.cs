namespace SystemMigration.Data.Models
{
    /// <summary>
    /// One calendar event. A series carries its rules and its changed or removed occurrences.
    /// </summary>
    public class Event
    {
        public string? Title { get; set; }
        public string? Location { get; set; }
        public string? Url { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// IANA id of the zone the event starts in, when the source names one.
        /// </summary>
        public string? TimeZone { get; set; }
        public EventAvailability Availability { get; set; }
        public EventStatus Status { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool IsAllDay { get; set; }
        public List<EventAlarm> Alarms { get; } = new();
        public List<EventParticipant> Attendees { get; } = new();
        public List<EventRecurrenceRule> RecurrenceRules { get; } = new();
        public List<EventRecurrenceException> RecurrenceExceptions { get; } = new();
    }

    // The values of the event and reminder enums are the raw values of the Mac calendar store's
    // matching fields, which these plists carry as integers.
    public enum EventAvailability
    {
        Busy = 0,
        Free = 1,
        Tentative = 2,
        Unavailable = 3
    }

    public enum EventStatus
    {
        None = 0,
        Confirmed = 1,
        Canceled = 3
    }
}
