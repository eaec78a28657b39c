/*
 * Wraps an AppointmentException, passing IsDeleted through and re-wrapping its appointment on each
 * read of Appointment, so repeated reads return distinct IAppointment objects over the same data.
 */
using System.Runtime.Versioning;

using Windows.ApplicationModel.Appointments;

namespace SystemMigration.Data.Providers.Windows.Abstractions;

[SupportedOSPlatform("windows10.0.10240.0")]
internal class WindowsAppointmentException : IAppointmentException
{
    private readonly AppointmentException _appointmentException;

    public bool IsDeleted => _appointmentException.IsDeleted;

    public IAppointment Appointment => _appointmentException.Appointment.ToInterface();

    public WindowsAppointmentException(AppointmentException appointmentException)
    {
        _appointmentException = appointmentException;
    }
}
