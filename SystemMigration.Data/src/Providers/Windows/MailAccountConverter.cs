/*
 * Builds a MailAccount from a user data account and one of its mailboxes, always tagged Windows
 * Mail and POP. The display name fills both name fields, and the user display name fills both
 * usernames.
 */
using System.Runtime.Versioning;
using SystemMigration.Data.Models;
using SystemMigration.Data.Providers.Windows.Abstractions;

namespace SystemMigration.Data.Providers.Windows
{
    [SupportedOSPlatform("windows10.0.14393.0")]
    internal static class MailAccountConverter
    {
        public static MailAccount FromAccountAndMailbox(IUserDataAccount account, IEmailMailbox mailbox)
        {
            return new MailAccount
            {
                SourceMailClient = "Windows Mail",
                DisplayName = account.DisplayName,
                AccountName = account.DisplayName,
                EmailAddress = mailbox.MailAddress,
                IncomingUsername = account.UserDisplayName,
                OutgoingUsername = account.UserDisplayName,
                AccountType = "POP"
            };
        }
    }
}
