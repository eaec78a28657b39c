/*
 * Converts an Outlook mail item into the migration model's MailMessage, including its body and
 * attachments. FromMailItem copies the header fields, takes the body from the property that
 * matches the item's body format, then reads each attachment's display name, file name, MIME type
 * and raw data through MAPI property reads. A failure on one attachment drops only that
 * attachment. A failure reading any header field, or a Message-ID error other than the one
 * handled, aborts the whole conversion.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SystemMigration.Data.Models;
using OutlookInterop = Microsoft.Office.Interop.Outlook;
using MailMessage = SystemMigration.Data.Models.MailMessage;
using MailAttachment = SystemMigration.Data.Models.MailAttachment;
using DrasaZa;

namespace SystemMigration.Data.Providers.Outlook
{
        internal static class MailMessageConverter
        {
                public static MailMessage FromMailItem(OutlookInterop.MailItem mailItem)
                {
                    var message = new MailMessage()
                    {
                        To = mailItem.To,
                        Cc = mailItem.CC,
                        Bcc = mailItem.BCC,
                        ReplyTo = mailItem.GetReplyTo(),
                        From = $"{mailItem.SenderName} <{mailItem.SenderEmailAddress}>",
                        Subject = mailItem.Subject,
                        Date = mailItem.ReceivedTime,
                        MessageId = mailItem.GetMessageId(),
                        RemoteId = mailItem.EntryID,
                        IsRead = !mailItem.UnRead,
                        IsFlagged = mailItem.FlagIcon != OutlookInterop.OlFlagIcon.olNoFlagIcon,
                    };

                    // Body formats outside these three cases leave Format and Body at the model's
                    // defaults.
                    switch (mailItem.BodyFormat)
                    {
                        case OutlookInterop.OlBodyFormat.olFormatPlain:
                            message.Format = MailMessageFormat.Plain;
                            message.Body = mailItem.Body;
                            break;

                        case OutlookInterop.OlBodyFormat.olFormatHTML:
                            message.Format = MailMessageFormat.Html;
                            message.Body = mailItem.HTMLBody;
                            break;

                        case OutlookInterop.OlBodyFormat.olFormatRichText:
                            message.Format = MailMessageFormat.Rtf;
                            // RTFBody arrives as a byte array, which is decoded as ASCII so the
                            // RTF source is stored as a string.
                            message.Body = System.Text.Encoding.ASCII.GetString((byte[])mailItem.RTFBody);
                            break;
                    }

                    foreach (OutlookInterop.Attachment attachment in mailItem.Attachments)
                    {
                        // The try wraps a single attachment, so a COM failure in any of its
                        // property reads drops only that attachment and the loop continues with
                        // the next one.
                        try
                        {
                            message.Attachments.Add(new MailAttachment
                            {
                                DisplayName = attachment.DisplayName,
                                FileName = attachment.FileName,
                                MimeType = attachment.GetMimeType(),
                                Base64Data = attachment.GetDataAsBase64String()
                            });
                        }
                        catch (COMException)
                        {
                            Logging.Log("Failed to process attachment for mail message: '" + mailItem.Subject+"'");
                        }
                    }

                    return message;
                }

                /// <summary>
                /// Reads the internet Message-ID through its MAPI property tag, since MailItem has
                /// no direct member for it. A message created locally, such as a draft, has none,
                /// and gets null.
                /// </summary>
                private static string GetMessageId(this OutlookInterop.MailItem mailItem)
                {
                    try
                    {
                        return mailItem.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x1035001F");
                    }
                    catch (COMException comException) when (comException.ErrorCode == -2147221233)
                    {
                        // Only the COM error with this exact code becomes null; any other
                        // COMException escapes FromMailItem, because that call is not inside a
                        // try.
                        return null;
                    }
                }

                private static string GetReplyTo(this OutlookInterop.MailItem mailItem)
                {
                    var replyRecipients = new List<string>();

                    foreach (OutlookInterop.Recipient recipient in mailItem.ReplyRecipients)
                    {
                        replyRecipients.Add(recipient.Address);
                    }

                    // Addresses are joined with a bare comma, and an item with no reply recipients
                    // yields an empty string.
                    return string.Join(",", replyRecipients);
                }

                private static string GetDataAsBase64String(this OutlookInterop.Attachment attachment)
                {
                    // The attachment's bytes are read in one piece with no catch here, so a COM
                    // failure is handled by the loop in FromMailItem.
                    var data = attachment.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x37010102");

                    // Base64 grows the data by about a third; for example 3 bytes become 4
                    // characters.
                    return Convert.ToBase64String(data);
                }

                /// <summary>
                /// The MIME type also comes from a MAPI property; when that property is absent, as
                /// for many locally attached files, the attachment is sent as generic binary data.
                /// </summary>
                private static string GetMimeType(this OutlookInterop.Attachment attachment)
                {
                    try
                    {
                        return attachment.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x370E001F");
                    }
                    catch (COMException comException) when (comException.ErrorCode == -2147221233)
                    {
                        // Other COM errors still propagate to the attachment loop, where that
                        // attachment is logged and skipped.
                        return "application/octet-stream";
                    }
                }
        }
}
