/*
 * Exposes a Windows EmailMessage through IEmailMessage so that MailMessageConverter can work on
 * interfaces. Scalar properties read straight from the wrapped message. The recipient and
 * attachment lists are rebuilt as new lists of wrapped items on every read, so reading a list
 * twice costs two full conversions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

using Windows.ApplicationModel.Email;
using Windows.Storage.Streams;

namespace SystemMigration.Data.Providers.Windows.Abstractions;

[SupportedOSPlatform("windows10.0.10240.0")]
internal class WindowsEmailMessage : IEmailMessage
{
    private readonly EmailMessage _emailMessage;

    public IList<IEmailRecipient> To => _emailMessage.To.Select(m => m.ToInterface()).ToList();

    public IList<IEmailRecipient> CC => _emailMessage.CC.Select(m => m.ToInterface()).ToList();

    public IList<IEmailRecipient> Bcc => _emailMessage.Bcc.Select(m => m.ToInterface()).ToList();

    public IList<IEmailRecipient> ReplyTo
    {
        get
        {
            // ReplyTo is read only on Windows 10 build 15063 or later. On an older build such as
            // 14393 an empty list is returned, so an empty result cannot tell a message with no
            // reply-to apart from an unsupported build.
            if (!OperatingSystem.IsWindows() || OperatingSystem.IsWindowsVersionAtLeast(10, 0, 15063))
            {
                return _emailMessage.ReplyTo.Select(m => m.ToInterface()).ToList();
            }
            else
            {
                return new List<IEmailRecipient>();
            }
        }
    }

    public IEmailRecipient Sender => _emailMessage.Sender.ToInterface();

    public string Subject => _emailMessage.Subject;

    public string Id => _emailMessage.Id;

    public string RemoteId => _emailMessage.RemoteId;

    public bool IsRead => _emailMessage.IsRead;

    public EmailFlagState FlagState => _emailMessage.FlagState;

    public DateTimeOffset? SentTime => _emailMessage.SentTime;

    public IList<IEmailAttachment> Attachments => _emailMessage.Attachments.Select(m => m.ToInterface()).ToList();

    public WindowsEmailMessage(EmailMessage emailMessage)
    {
        _emailMessage = emailMessage;
    }

    public IRandomAccessStreamReference GetBodyStream(EmailMessageBodyKind bodyKind)
    {
        return _emailMessage.GetBodyStream(bodyKind);
    }
}
