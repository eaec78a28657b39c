/*
 * Read-only view of one invitee: name, address, and the WinRT participant role and response.
 */
using Windows.ApplicationModel.Appointments;

namespace SystemMigration.Data.Providers.Windows.Abstractions;

internal interface IAppointmentInvitee
{
    string DisplayName { get; }
    string Address { get; }
    AppointmentParticipantRole Role { get; }
    AppointmentParticipantResponse Response { get; }
}
