/*
 * Builds an in-memory MIME tree for a mail message and prints it as text. ForMessage makes a
 * single part when there are no attachments; otherwise it makes a multipart/mixed root whose first
 * child holds the body, followed by one child per attachment. Non-ASCII header values become UTF-8
 * base64 encoded words and non-ASCII bodies are base64 encoded, so the text stays ASCII.
 * WriteToStream prints headers, a blank line, then either the content or each child between
 * boundary lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using SystemMigration.Data.Models;

namespace SystemMigration.Data.Serialization.Mail;

internal class MimePart
{
    /// <summary>
    /// A list of pairs rather than a dictionary, so headers print in the order added and a key may
    /// repeat.
    /// </summary>
    private readonly List<KeyValuePair<string, string>> _headers;
    private readonly List<MimePart> _parts;

    /// <summary>
    /// _content is printed only when the part has no children; _boundary is set only on a multipart
    /// root.
    /// </summary>
    private string _content;
    private string _boundary;

    private MimePart()
    {
        _headers = new List<KeyValuePair<string, string>>();
        _parts = new List<MimePart>();
    }

    private void SetMultipart(string boundary)
    {
        AddHeader("Content-Type", "multipart/mixed; boundary=\"" + boundary + "\"");
        _boundary = boundary;
    }

    private void AddPart(MimePart mimePart)
    {
        _parts.Add(mimePart);
    }

    private void SetContent(MailMessage mailMessage)
    {
        // An empty body adds no headers and leaves _content null, so the part prints only the
        // blank separator line and an empty content line.
        if (string.IsNullOrEmpty(mailMessage.Body))
        {
            return;
        }

        // A body with any character above 0x7F goes out as UTF-8 base64 on one line with a charset
        // parameter; a pure ASCII body is written unchanged.
        if (IsEncodingRequired(mailMessage.Body))
        {
            AddHeader("Content-Type", GetContentType(mailMessage) + "; charset=\"utf-8\"");
            AddHeader("Content-Transfer-Encoding", "base64");
            _content = Convert.ToBase64String(Encoding.UTF8.GetBytes(mailMessage.Body));
        }
        else
        {
            AddHeader("Content-Type", GetContentType(mailMessage));
            _content = mailMessage.Body;
        }
    }

    private void SetContent(MailAttachment attachment)
    {
        // Without data the attachment part gets no headers and prints as an empty part.
        if (string.IsNullOrEmpty(attachment.Base64Data))
        {
            return;
        }

        // Only the name and filename become encoded words, so the media type and the parameter
        // names stay readable.
        SafeAddHeader("Content-Type", attachment.MimeType + "; name=\"" + EncodeWord(attachment.DisplayName) + "\"");
        SafeAddHeader("Content-Disposition", "attachment; filename=\"" + EncodeWord(attachment.FileName) + "\"");
        AddHeader("Content-Transfer-Encoding", "base64");

        _content = attachment.Base64Data;
    }

    private void SafeAddHeader(string key, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        // The whole value becomes one encoded word: for example, "Café" is UTF-8 43 61 66 C3 A9,
        // which gives "=?utf-8?B?Q2Fmw6k=?=". Null or empty values add no header.
        if (IsEncodingRequired(value))
        {
            string base64Value = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
            value = "=?utf-8?B?" + base64Value + "?=";
        }

        AddHeader(key, value);
    }

    /// <summary>
    /// A null value stays null; a non-ASCII one becomes one RFC 2047 encoded word, as in
    /// SafeAddHeader.
    /// </summary>
    private static string EncodeWord(string value)
        => value != null && IsEncodingRequired(value) ? "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) + "?=" : value;

    private void AddHeader(string key, string value)
    {
        _headers.Add(new KeyValuePair<string, string>(key, value));
    }

    private static readonly Regex UnsafeCharactersRegex = new Regex("[^\x00-\x7F]");

    private static string GetContentType(MailMessage mailMessage)
    {
        // Formats other than Plain, Html and Rtf throw, which aborts writing the whole message.
        return mailMessage.Format switch
        {
            MailMessageFormat.Plain => "text/plain",
            MailMessageFormat.Html => "text/html",
            MailMessageFormat.Rtf => "text/rtf",
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    private static bool IsEncodingRequired(string value)
    {
        return UnsafeCharactersRegex.IsMatch(value);
    }

    public void WriteToStream(StreamWriter writer)
    {
        foreach ((string key, string value) in _headers)
        {
            WriteHeader(writer, key, value);
        }

        // The blank line ends the header block, before either the content or the first boundary.
        writer.WriteLine();

        if (_parts.Count > 0)
        {
            foreach (MimePart part in _parts)
            {
                // Each child is preceded by --boundary taken from this part, and the list closes
                // with --boundary--; each child prints its own headers and blank line.
                WriteBoundary(writer);
                part.WriteToStream(writer);
            }

            WriteBoundary(writer, isLast: true);
        }
        else
        {
            writer.WriteLine(_content);
        }
    }

    private static void WriteHeader(StreamWriter writer, string key, string value)
    {
        writer.Write(key);
        writer.Write(": ");
        writer.WriteLine(value);
    }

    private void WriteBoundary(StreamWriter writer, bool isLast = false)
    {
        writer.Write("--");
        writer.Write(_boundary);
        writer.WriteLine(isLast ? "--" : string.Empty);
    }

    public static MimePart ForMessage(MailMessage mailMessage, IBoundaryGenerator boundaryGenerator)
    {
        MimePart mimePart = new MimePart();

        mimePart.SafeAddHeader("To", mailMessage.To);
        mimePart.SafeAddHeader("From", mailMessage.From);
        mimePart.SafeAddHeader("Subject", mailMessage.Subject);
        mimePart.SafeAddHeader("CC", mailMessage.Cc);
        mimePart.SafeAddHeader("BCC", mailMessage.Bcc);
        mimePart.SafeAddHeader("Reply-To", mailMessage.ReplyTo);
        // The date is converted to UTC before formatting with "R" (RFC 1123), which labels the
        // time GMT.
        mimePart.AddHeader("Date", mailMessage.Date.ToUniversalTime().ToString("R"));
        mimePart.AddHeader("Message-ID", mailMessage.MessageId);

        mimePart.AddHeader("Mime-Version", "1.0");

        // With attachments the body moves into the first child, so it comes before every
        // attachment part.
        if (mailMessage.Attachments.Count == 0)
        {
            mimePart.SetContent(mailMessage);
        }
        else
        {
            // Taking the boundary from the injected generator means a fixed generator yields
            // repeatable output.
            string boundary = boundaryGenerator.NewBoundary();
            mimePart.SetMultipart(boundary);

            MimePart messagePart = new MimePart();
            messagePart.SetContent(mailMessage);
            mimePart.AddPart(messagePart);

            foreach (MailAttachment attachment in mailMessage.Attachments)
            {
                MimePart attachmentPart = new MimePart();
                attachmentPart.SetContent(attachment);
                mimePart.AddPart(attachmentPart);
            }
        }

        return mimePart;
    }
}
