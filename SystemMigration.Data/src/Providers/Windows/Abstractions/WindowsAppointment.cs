/*
 * Exposes a Windows Appointment through IAppointment by reading each property from the wrapped
 * object on every access, so values reflect its current state rather than a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

using Windows.ApplicationModel.Appointments;

namespace SystemMigration.Data.Providers.Windows.Abstractions;

[SupportedOSPlatform("windows10.0.10240.0")]
internal class WindowsAppointment : IAppointment
{
    private readonly Appointment _appointment;

    public string Subject => _appointment.Subject;

    public string Location => _appointment.Location;

    public Uri Uri => _appointment.Uri;

    public string Details => _appointment.Details;

    public AppointmentBusyStatus BusyStatus => _appointment.BusyStatus;

    public DateTimeOffset StartTime => _appointment.StartTime;

    public DateTimeOffset? OriginalStartTime => _appointment.OriginalStartTime;

    public TimeSpan Duration => _appointment.Duration;

    public bool AllDay => _appointment.AllDay;

    public bool IsCanceledMeeting => _appointment.IsCanceledMeeting;

    public TimeSpan? Reminder => _appointment.Reminder;

    /// <summary>
    /// Each read builds a new list of freshly wrapped invitees, so edits to the returned list never
    /// reach the appointment.
    /// </summary>
    public IList<IAppointmentInvitee> Invitees => _appointment.Invitees.Select(m => m.ToInterface()).ToList();

    /// <summary>
    /// This is null when the appointment has no recurrence; otherwise each read returns a new
    /// wrapper.
    /// </summary>
    public IAppointmentRecurrence? Recurrence => _appointment.Recurrence?.ToInterface();

    public WindowsAppointment(Appointment appointment)
    {
        _appointment = appointment;
    }
}
