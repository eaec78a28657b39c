namespace SystemMigration.Data.Models
{
    /// <summary>
    /// One occurrence of a series that was removed or changed; a changed one carries the event it
    /// became.
    /// </summary>
    public class EventRecurrenceException
    {
        public bool IsDeleted { get; set; }
        public DateTime OriginalDate { get; set; }
        public Event? UpdatedEvent { get; set; }
    }
}
