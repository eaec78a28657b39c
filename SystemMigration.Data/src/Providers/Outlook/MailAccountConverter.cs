/*
 * Turns an Outlook account into the migration model's MailAccount. FromAccount copies the display
 * name and SMTP address into several fields, maps the account type to a fixed label, and resolves
 * six default folder paths. Each path comes from the account's delivery store and is made relative
 * by stripping the account's own store prefix. A folder that fails to resolve is logged and left
 * as an empty string, and the conversion goes on.
 */
using System.Runtime.InteropServices;
using SystemMigration.Data.Models;
using DrasaZa;
using OutlookInterop = Microsoft.Office.Interop.Outlook;

namespace SystemMigration.Data.Providers.Outlook
{
        internal static class MailAccountConverter
        {
                public static MailAccount FromAccount(OutlookInterop.Account outlookAccount)
                {
                    return new MailAccount()
                    {
                        SourceMailClient = "Outlook",
                        AccountName = outlookAccount.DisplayName,
                        DisplayName = outlookAccount.DisplayName,
                        EmailAddress = outlookAccount.SmtpAddress,
                        IncomingUsername = outlookAccount.SmtpAddress,
                        OutgoingUsername = outlookAccount.SmtpAddress,
                        AccountType = outlookAccount.GetAccountTypeString(),
                        DefaultInboxPath = outlookAccount.GetPathForDefaultFolder(OutlookInterop.OlDefaultFolders.olFolderInbox),
                        DefaultDraftboxPath = outlookAccount.GetPathForDefaultFolder(OutlookInterop.OlDefaultFolders.olFolderDrafts),
                        DefaultOutboxPath = outlookAccount.GetPathForDefaultFolder(OutlookInterop.OlDefaultFolders.olFolderOutbox),
                        DefaultSentboxPath = outlookAccount.GetPathForDefaultFolder(OutlookInterop.OlDefaultFolders.olFolderSentMail),
                        DefaultJunkboxPath = outlookAccount.GetPathForDefaultFolder(OutlookInterop.OlDefaultFolders.olFolderJunk),
                        DefaultTrashboxPath = outlookAccount.GetPathForDefaultFolder(OutlookInterop.OlDefaultFolders.olFolderDeletedItems)
                    };
                }

                private static string GetAccountTypeString(this OutlookInterop.Account account)
                {
                    switch (account.AccountType)
                    {
                        case OutlookInterop.OlAccountType.olPop3: return "POP3";
                        case OutlookInterop.OlAccountType.olImap: return "IMAP";
                        case OutlookInterop.OlAccountType.olExchange: return "Exchange";
                        // Any account type other than POP3, IMAP or Exchange falls back to the
                        // label Other.
                        default: return "Other";
                    }
                }

                private static string GetPathForDefaultFolder(this OutlookInterop.Account account, OutlookInterop.OlDefaultFolders folderType)
                {
                    try
                    {
                        var path = account.DeliveryStore.GetDefaultFolder(folderType).FolderPath;

                        return FixFolderPath(account, path);
                    }
                    catch (COMException ex)
                    {
                        Logging.Log($"Warning: failed to get default folder path for {folderType:G}. error=0x{ex.HResult:X}");
                        // Returning an empty string lets FromAccount finish the remaining folders;
                        // only COMException is caught, so other exceptions still propagate.
                        return string.Empty;
                    }
                }

                /// <summary>
                /// Removes every occurrence of two backslashes, the SMTP address and a backslash,
                /// so a path made of that prefix followed by Inbox becomes Inbox. A path that does
                /// not contain the SMTP address this way is returned unchanged.
                /// </summary>
                internal static string FixFolderPath(OutlookInterop.Account account, string path) => path.Replace(@"\\" + account.SmtpAddress + @"\", "");
        }
}
