/*
 * Exposes a recipient only by address; converters join these into address lists.
 */
namespace SystemMigration.Data.Providers.Windows.Abstractions;

internal interface IEmailRecipient
{
    string Address { get; }
}
