/*
 * Exposes an AppointmentRecurrence through IAppointmentRecurrence as a read-through view: each
 * getter forwards to the wrapped object and keeps its types unchanged.
 */
using System;
using System.Runtime.Versioning;

using Windows.ApplicationModel.Appointments;

namespace SystemMigration.Data.Providers.Windows.Abstractions;

[SupportedOSPlatform("windows10.0.10240.0")]
internal class WindowsAppointmentRecurrence : IAppointmentRecurrence
{
    private readonly AppointmentRecurrence _appointmentRecurrence;

    public RecurrenceType RecurrenceType => _appointmentRecurrence.RecurrenceType;

    public uint Interval => _appointmentRecurrence.Interval;

    public AppointmentRecurrenceUnit Unit => _appointmentRecurrence.Unit;

    public AppointmentDaysOfWeek DaysOfWeek => _appointmentRecurrence.DaysOfWeek;

    public AppointmentWeekOfMonth WeekOfMonth => _appointmentRecurrence.WeekOfMonth;

    public uint Day => _appointmentRecurrence.Day;

    public uint Month => _appointmentRecurrence.Month;

    /// <summary>
    /// Occurrences and Until are nullable and pass through as they are, so a null from the wrapped
    /// recurrence stays null here rather than becoming zero or a default date.
    /// </summary>
    public uint? Occurrences => _appointmentRecurrence.Occurrences;

    public DateTimeOffset? Until => _appointmentRecurrence.Until;

    public WindowsAppointmentRecurrence(AppointmentRecurrence appointmentRecurrence)
    {
        _appointmentRecurrence = appointmentRecurrence;
    }
}
