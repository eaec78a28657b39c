/*
 * Turns a mail message into the MailMessage model synchronously: header fields are mapped
 * directly, one body is read from the message's streams, and each attachment is read in full into
 * base64. All stream reading goes through three extension helpers. ToStream waits for the open,
 * and the two readers copy the whole stream into memory before decoding or encoding it.
 * Attachments fail one at a time, but a failure while reading the body leaves the method by
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using Windows.ApplicationModel.Email;
using Windows.Storage.Streams;
using SystemMigration.Data.Extensions;
using SystemMigration.Data.Models;
using SystemMigration.Data.Providers.Windows.Abstractions;
using DrasaZa;

namespace SystemMigration.Data.Providers.Windows
{
    /// <summary>
    /// The platform attribute limits callers to Windows 10 build 10240 and later, and the platform
    /// analyzer checks calls against it.
    /// </summary>
    [SupportedOSPlatform("windows10.0.10240.0")]
    internal static class MailMessageConverter
    {
        /// <summary>
        /// Converts a message into a MailMessage; recipient lists become semicolon-separated
        /// address strings.
        /// </summary>
        public static MailMessage FromEmailMessage(IEmailMessage message)
        {
            // Sender must be non-null because its Address is read without a check. An empty
            // recipient list joins to an empty string.
            var result = new MailMessage
            {
                To = JoinAddresses(message.To),
                Cc = JoinAddresses(message.CC),
                Bcc = JoinAddresses(message.Bcc),
                ReplyTo = JoinAddresses(message.ReplyTo),
                From = message.Sender.Address,
                Subject = message.Subject,
                MessageId = message.Id,
                RemoteId = message.RemoteId,
                IsRead = message.IsRead,
                IsFlagged = message.FlagState == EmailFlagState.Flagged
            };

            // Date stays unset when the message has no sent time.
            if (message.SentTime.HasValue)
            {
                result.Date = message.SentTime.Value.ToUniversalDateTime();
            }

            // HTML is preferred; the plain text body is read only when there is no HTML stream,
            // and with neither the body stays empty.
            var htmlBodyStreamRef = message.GetBodyStream(EmailMessageBodyKind.Html);
            // Format is set only together with a body, so a message with neither body keeps the
            // model's default Format.
            if (htmlBodyStreamRef != null)
            {
                result.Format = MailMessageFormat.Html;
                result.Body = ReadStreamAsString(htmlBodyStreamRef);
            }
            else
            {
                // The plain text stream is requested only on this branch, so a message that has
                // both kinds never opens it.
                var plainBodyStreamRef = message.GetBodyStream(EmailMessageBodyKind.PlainText);
                if (plainBodyStreamRef != null)
                {
                    result.Format = MailMessageFormat.Plain;
                    result.Body = ReadStreamAsString(plainBodyStreamRef);
                }
            }

            foreach (var attachment in message.Attachments)
            {
                // A failing attachment is logged and skipped so that the rest of the message still
                // converts.
                try
                {
                    // DisplayName and FileName both take the attachment's file name. The data is
                    // read before Add, so a failing read adds nothing for that attachment.
                    result.Attachments.Add(new MailAttachment
                    {
                        DisplayName = attachment.FileName,
                        FileName = attachment.FileName,
                        MimeType = attachment.MimeType,
                        Base64Data = ReadStreamAsBase64String(attachment.Data)
                    });
                }
                catch (Exception ex)
                {
                    // The exception goes to Log, and the attachment's details go to LogV as a
                    // separate entry.
                    Logging.Log($"Failed to process attachment: {ex}");
                    // N0 formats the size with group separators and no decimals, for example
                    // 1234567 as 1,234,567 under an English culture.
                    Logging.LogV(new StringBuilder()
                        .AppendLine($"Failed attachment file name: {attachment.FileName}")
                        .AppendLine($"\tContent location: {attachment.ContentLocation}")
                        .AppendLine($"\tMime type: {attachment.MimeType}")
                        .AppendLine($"\tEstimated size: {attachment.EstimatedDownloadSizeInBytes:N0} bytes")
                        .Append($"\tDownload state: {attachment.DownloadState}")
                        .ToString());
                }
            }

            return result;
        }

        /// <summary>
        /// Joins with semicolons and no spaces, so addresses A and B give "A;B". A null address
        /// becomes an empty segment.
        /// </summary>
        private static string JoinAddresses(IList<IEmailRecipient> recipients)
        {
            return string.Join(";", recipients.Select(m => m.Address));
        }

        /// <summary>
        /// The returned stream belongs to the caller, and both readers dispose it with using.
        /// </summary>
        private static Stream ToStream(this IRandomAccessStreamReference streamReference)
        {
            // Blocks on the async open so that the converters can remain synchronous.
            var inputStreamWithType = streamReference.OpenReadAsync().ExecuteSynchronously(CancellationToken.None);
            // Wraps the WinRT input stream as a .NET Stream for reading.
            return inputStreamWithType.AsStreamForRead();
        }

        /// <summary>
        /// The whole body is held in memory twice (stream buffer and array) before it is decoded.
        /// </summary>
        private static string ReadStreamAsString(this IRandomAccessStreamReference streamReference)
        {
            using var inputStream = streamReference.ToStream();
            using var memoryStream = new MemoryStream();
            inputStream.CopyTo(memoryStream);
            // Body bytes are decoded as UTF-16 (Encoding.Unicode).
            return Encoding.Unicode.GetString(memoryStream.ToArray());
        }

        /// <summary>
        /// Encodes the attachment bytes in one piece; every three bytes become four characters, so
        /// 3 bytes give a 4-character string.
        /// </summary>
        private static string ReadStreamAsBase64String(this IRandomAccessStreamReference streamReference)
        {
            using var inputStream = streamReference.ToStream();
            using var memoryStream = new MemoryStream();
            inputStream.CopyTo(memoryStream);
            return Convert.ToBase64String(memoryStream.ToArray());
        }
    }
}
