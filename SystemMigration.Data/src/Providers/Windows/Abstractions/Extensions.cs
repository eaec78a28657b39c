/*
 * Adapts Windows appointment, email and user-data-account objects to the project's own interfaces
 * by wrapping each one in a matching Windows* class. The mail provider calls these methods before
 * it hands data to its converters. Each call allocates a new wrapper around the same underlying
 * object, with no caching, so two calls on one object give two distinct wrappers that read the
 * same data.
 */
using System.Runtime.Versioning;

using Windows.ApplicationModel.Appointments;
using Windows.ApplicationModel.Email;
using Windows.ApplicationModel.UserDataAccounts;
using Windows.Storage.Streams;

namespace SystemMigration.Data.Providers.Windows.Abstractions;

[SupportedOSPlatform("windows10.0.10240.0")]
internal static class Extensions
{
    public static IAppointment ToInterface(this Appointment appointment)
    {
        return new WindowsAppointment(appointment);
    }

    public static IAppointmentException ToInterface(this AppointmentException appointmentException)
    {
        return new WindowsAppointmentException(appointmentException);
    }

    public static IAppointmentInvitee ToInterface(this AppointmentInvitee appointmentInvitee)
    {
        return new WindowsAppointmentInvitee(appointmentInvitee);
    }

    public static IAppointmentRecurrence ToInterface(this AppointmentRecurrence appointmentRecurrence)
    {
        return new WindowsAppointmentRecurrence(appointmentRecurrence);
    }

    public static IEmailAttachment ToInterface(this EmailAttachment emailAttachment)
    {
        return new WindowsEmailAttachment(emailAttachment);
    }

    public static IEmailMailbox ToInterface(this EmailMailbox emailMailbox)
    {
        return new WindowsEmailMailbox(emailMailbox);
    }

    public static IEmailMessage ToInterface(this EmailMessage emailMessage)
    {
        return new WindowsEmailMessage(emailMessage);
    }

    public static IEmailRecipient ToInterface(this EmailRecipient emailRecipient)
    {
        return new WindowsEmailRecipient(emailRecipient);
    }

    /// <summary>
    /// This overload needs a later minimum build than the class, matching WindowsUserDataAccount,
    /// so callers must target at least build 14393 to use it.
    /// </summary>
    [SupportedOSPlatform("windows10.0.14393.0")]
    public static IUserDataAccount ToInterface(this UserDataAccount userDataAccount)
    {
        return new WindowsUserDataAccount(userDataAccount);
    }
}
