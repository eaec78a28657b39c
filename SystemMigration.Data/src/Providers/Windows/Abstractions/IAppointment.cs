/*
 * Declares read-only access to an appointment's subject, times, status, reminder, invitees and
 * recurrence. OriginalStartTime, Reminder and Recurrence are nullable, so an appointment may lack
 * them.
 */
using Windows.ApplicationModel.Appointments;

namespace SystemMigration.Data.Providers.Windows.Abstractions;

/// <summary>
/// What the event converter reads of an appointment.
/// </summary>
internal interface IAppointment
{
    string Subject { get; }
    string Location { get; }
    Uri Uri { get; }
    string Details { get; }
    AppointmentBusyStatus BusyStatus { get; }
    DateTimeOffset StartTime { get; }
    DateTimeOffset? OriginalStartTime { get; }
    TimeSpan Duration { get; }
    bool AllDay { get; }
    bool IsCanceledMeeting { get; }
    TimeSpan? Reminder { get; }
    IList<IAppointmentInvitee> Invitees { get; }
    IAppointmentRecurrence? Recurrence { get; }
}
