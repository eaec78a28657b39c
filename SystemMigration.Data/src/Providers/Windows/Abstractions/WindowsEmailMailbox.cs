/*
 * Wraps an EmailMailbox for IEmailMailbox and exposes only its mail address, which is read from
 * the wrapped mailbox on each access.
 */
using System.Runtime.Versioning;

using Windows.ApplicationModel.Email;

namespace SystemMigration.Data.Providers.Windows.Abstractions;

[SupportedOSPlatform("windows10.0.10240.0")]
internal class WindowsEmailMailbox : IEmailMailbox
{
    private readonly EmailMailbox _emailMailbox;

    public string MailAddress => _emailMailbox.MailAddress;

    public WindowsEmailMailbox(EmailMailbox emailMailbox)
    {
        _emailMailbox = emailMailbox;
    }
}
