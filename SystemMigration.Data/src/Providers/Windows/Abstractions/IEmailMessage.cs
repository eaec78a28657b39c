using Windows.ApplicationModel.Email;
using Windows.Storage.Streams;

namespace SystemMigration.Data.Providers.Windows.Abstractions;

/// <summary>
/// What the mail message converter reads of a message.
/// </summary>
internal interface IEmailMessage
{
    IList<IEmailRecipient> To { get; }
    IList<IEmailRecipient> CC { get; }
    IList<IEmailRecipient> Bcc { get; }
    IList<IEmailRecipient> ReplyTo { get; }
    IEmailRecipient Sender { get; }
    string Subject { get; }
    string Id { get; }
    string RemoteId { get; }
    bool IsRead { get; }
    EmailFlagState FlagState { get; }
    DateTimeOffset? SentTime { get; }
    IList<IEmailAttachment> Attachments { get; }
    /// <summary>
    /// Null when the message has no body of that kind.
    /// </summary>
    IRandomAccessStreamReference GetBodyStream(EmailMessageBodyKind bodyKind);
}
