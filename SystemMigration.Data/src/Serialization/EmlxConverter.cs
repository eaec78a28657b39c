/*
 * Turns a MailMessage into one text block. The block holds a line with the MIME message's length,
 * then the MIME message, a newline, and a property-list metadata block. Parts come from the
 * injected factory: a message without attachments gets a single body part, and one with
 * attachments gets a multipart/mixed part whose first child is the body and whose other children
 * are the attachments. Headers are inserted once the part tree is complete. The metadata carries a
 * packed flags integer and the remote id.
 */
using System.Collections.Generic;
using System.Text;
using DrasaZa;
using SystemMigration.Data.Internals;
using SystemMigration.Data.Models;

namespace SystemMigration.Data.Serialization
{
    public class EmlxConverter
    {
        /// <summary>
        /// Supplied by Create or by an internal caller; every single and multi part is made through
        /// it.
        /// </summary>
        private readonly IMimePartFactory _mimePartFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="EmlxConverter"/> class.
        /// </summary>
        public static EmlxConverter Create()
        {
            return new EmlxConverter(new MimePartFactory());
        }

        internal EmlxConverter(IMimePartFactory mimePartFactory)
        {
            _mimePartFactory = mimePartFactory;
        }

        public string ConvertMailMessage(MailMessage mailMessage)
        {
            // One or more attachments switch the message to the multipart layout.
            var mimePart = mailMessage.Attachments.Count > 0 ? GetMimePartWithAttachments(mailMessage) : GetMimePart(mailMessage);
            mimePart.InsertHeaders(GetHeaders(mailMessage));

            var message = mimePart.ToString();
            // The prefix is message.Length, a count of UTF-16 characters rather than bytes, so a
            // 1,200-character message starts with "1200\n"; the newline after the message is not
            // counted.
            return new StringBuilder()
                .Append(message.Length).Append('\n')
                .Append(message).Append('\n')
                .Append(GetMetadata(mailMessage))
                .ToString();
        }

        private MimePart GetMimePart(MailMessage mailMessage)
        {
            var mimePart = _mimePartFactory.NewSingleMimePart();
            // A Format other than Plain, Html or Rtf leaves the content type as the factory's part
            // had it.
            switch (mailMessage.Format)
            {
                case MailMessageFormat.Plain: mimePart.SetContentType("text/plain"); break;
                case MailMessageFormat.Html: mimePart.SetContentType("text/html"); break;
                case MailMessageFormat.Rtf: mimePart.SetContentType("text/rtf"); break;
            }
            mimePart.SetContent(mailMessage.Body);
            return mimePart;
        }

        /// <summary>
        /// The body part comes first, then the attachments in list order.
        /// </summary>
        private MimePart GetMimePartWithAttachments(MailMessage mailMessage)
        {
            var mimePart = _mimePartFactory.NewMultiMimePart();
            mimePart.SetContentSubType("mixed");
            mimePart.AddPart(GetMimePart(mailMessage));
            foreach (var attachment in mailMessage.Attachments)
            {
                mimePart.AddPart(GetMimePart(attachment));
            }
            return mimePart;
        }

        private MimePart GetMimePart(MailAttachment attachment)
        {
            var singleMimePart = _mimePartFactory.NewSingleMimePart();
            singleMimePart.SetContentType($"{attachment.MimeType}; name=\"{attachment.DisplayName}\"");
            // The attachment data is already base64 text, so it is set as content unchanged, and
            // the transfer-encoding header declares that form.
            singleMimePart.SetContent(attachment.Base64Data);
            singleMimePart.AddHeader("Content-Disposition", $"attachment; filename=\"{attachment.FileName}\"");
            singleMimePart.AddHeader("Content-Transfer-Encoding", "base64");
            return singleMimePart;
        }

        /// <summary>
        /// To, From and Subject are always added, even when null or empty; CC, BCC and Reply-To are
        /// added only when non-empty.
        /// </summary>
        private static List<KeyValuePair<string, string>> GetHeaders(MailMessage mailMessage)
        {
            var headers = new List<KeyValuePair<string, string>>();

            headers.Add(new KeyValuePair<string, string>("To", mailMessage.To));
            headers.Add(new KeyValuePair<string, string>("From", mailMessage.From));
            headers.Add(new KeyValuePair<string, string>("Subject", mailMessage.Subject));

            if (!string.IsNullOrEmpty(mailMessage.Cc))
            {
                headers.Add(new KeyValuePair<string, string>("CC", mailMessage.Cc));
            }

            if (!string.IsNullOrEmpty(mailMessage.Bcc))
            {
                headers.Add(new KeyValuePair<string, string>("BCC", mailMessage.Bcc));
            }
            if (!string.IsNullOrEmpty(mailMessage.ReplyTo))
            {
                headers.Add(new KeyValuePair<string, string>("Reply-To", mailMessage.ReplyTo));
            }

            // The date is converted to UTC and written with the "R" format, which is the RFC 1123
            // form.
            headers.Add(new KeyValuePair<string, string>("Date", mailMessage.Date.ToUniversalTime().ToString("R")));
            headers.Add(new KeyValuePair<string, string>("Message-ID", mailMessage.MessageId));
            headers.Add(new KeyValuePair<string, string>("Mime-Version", "1.0"));
            return headers;
        }

        private static string GetMetadata(MailMessage mailMessage)
        {
            var dict = new Dictionary<string, object>()
            {
                { "flags", GetFlags(mailMessage) },
                { "remote-id", mailMessage.RemoteId }
            };

            return PListSerialization.SerializeToString(dict, false);
        }

        /// <summary>
        /// Packs the state into bits: bit 0 for read, bit 4 for flagged, and the priority at bits
        /// 16 to 22. For example, a read, flagged message with priority 3 gives 1 | 16 | 196608 =
        /// 196625.
        /// </summary>
        private static int GetFlags(MailMessage mailMessage)
        {
            int flags = 0;
            if (mailMessage.IsRead)
            {
                flags |= 1;
            }
            if (mailMessage.IsFlagged)
            {
                flags |= 1 << 4;
            }
            // Masking with 0x7F keeps only seven bits of priority, so it cannot reach higher bits;
            // priority 130 becomes 2.
            flags |= (mailMessage.PriorityLevel & 0x7F) << 16;
            return flags;
        }
    }
}
