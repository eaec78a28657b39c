/*
 * A named calendar with its event count and a sequence of its events.
 */
namespace SystemMigration.Data.Models
{
    public class Calendar
    {
        public string? Name { get; set; }
        public int EventCount { get; set; }
        public IEnumerable<Event>? Events { get; set; }
    }
}
