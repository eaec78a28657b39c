/*
 * Wraps an EmailRecipient for IEmailRecipient and exposes only its address, which is read from the
 * wrapped recipient whenever accessed.
 */
using System.Runtime.Versioning;

using Windows.ApplicationModel.Email;

namespace SystemMigration.Data.Providers.Windows.Abstractions;

[SupportedOSPlatform("windows10.0.10240.0")]
internal class WindowsEmailRecipient : IEmailRecipient
{
    private readonly EmailRecipient _emailRecipient;

    public string Address => _emailRecipient.Address;

    public WindowsEmailRecipient(EmailRecipient emailRecipient)
    {
        _emailRecipient = emailRecipient;
    }
}
