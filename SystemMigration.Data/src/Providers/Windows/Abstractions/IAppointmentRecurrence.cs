/*
 * Read-only view of a recurrence rule in the WinRT appointment enums; Occurrences and Until are
 * nullable, so a rule may carry a count, an end date, or neither.
 */
using Windows.ApplicationModel.Appointments;

namespace SystemMigration.Data.Providers.Windows.Abstractions;

internal interface IAppointmentRecurrence
{
    RecurrenceType RecurrenceType { get; }
    uint Interval { get; }
    AppointmentRecurrenceUnit Unit { get; }
    AppointmentDaysOfWeek DaysOfWeek { get; }
    AppointmentWeekOfMonth WeekOfMonth { get; }
    uint Day { get; }
    uint Month { get; }
    uint? Occurrences { get; }
    DateTimeOffset? Until { get; }
}
