namespace SystemMigration.Data.Models
{
    /// <summary>
    /// A calendar date by its parts; the year may be unknown, as in a birthday kept without one.
    /// </summary>
    public class DateComponents
    {
        public DateComponents()
        {
        }

        public DateComponents(DateTime date)
        {
            Year = date.Year;
            Month = date.Month;
            Day = date.Day;
        }

        public int? Year { get; set; }
        public int Month { get; set; }
        public int Day { get; set; }
    }
}
