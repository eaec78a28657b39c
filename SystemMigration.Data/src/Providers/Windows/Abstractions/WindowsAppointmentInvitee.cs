/*
 * Presents one AppointmentInvitee through IAppointmentInvitee. Every property reads straight from
 * the wrapped invitee when accessed, and the constructor only stores the reference, so the wrapper
 * holds no copied state.
 */
using System.Runtime.Versioning;

using Windows.ApplicationModel.Appointments;

namespace SystemMigration.Data.Providers.Windows.Abstractions;

[SupportedOSPlatform("windows10.0.10240.0")]
internal class WindowsAppointmentInvitee : IAppointmentInvitee
{
    private readonly AppointmentInvitee _appointmentInvitee;

    public string DisplayName => _appointmentInvitee.DisplayName;

    public string Address => _appointmentInvitee.Address;

    public AppointmentParticipantRole Role => _appointmentInvitee.Role;

    public AppointmentParticipantResponse Response => _appointmentInvitee.Response;

    public WindowsAppointmentInvitee(AppointmentInvitee appointmentInvitee)
    {
        _appointmentInvitee = appointmentInvitee;
    }
}
