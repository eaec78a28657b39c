/*
 * Pairs an appointment occurrence with a flag that marks it deleted.
 */
namespace SystemMigration.Data.Providers.Windows.Abstractions;

internal interface IAppointmentException
{
    bool IsDeleted { get; }
    IAppointment Appointment { get; }
}
