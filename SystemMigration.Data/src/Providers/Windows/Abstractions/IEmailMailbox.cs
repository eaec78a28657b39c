/*
 * Exposes a mailbox only through its mail address.
 */
namespace SystemMigration.Data.Providers.Windows.Abstractions;

internal interface IEmailMailbox
{
    string MailAddress { get; }
}
