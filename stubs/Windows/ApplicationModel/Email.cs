// Stands in for WinRT Windows.ApplicationModel.Email: mailboxes, folders and messages kept in memory
// for this process, filled and read the way a Windows app does (EmailStore.CreateMailboxAsync,
// GetSpecialFolderAsync, CreateFolderAsync, SaveMessageAsync, GetMessageReader().ReadBatchAsync).
// Strings default to empty, as WinRT strings are never null.
using Windows.ApplicationModel.UserDataAccounts;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.ApplicationModel.Email
{
    public enum EmailStoreAccessType
    {
        AppMailboxesReadWrite = 0,
    }

    public static class EmailManager
    {
        private static readonly EmailStore Store = new();

        public static IAsyncOperation<EmailStore> RequestStoreAsync(EmailStoreAccessType accessType) => AsyncInfo.Run(() => Store);
    }

    public sealed class EmailStore
    {
        internal EmailStore()
        {
        }

        /// <summary>
        /// The new mailbox belongs to the user data account with the given id.
        /// </summary>
        public IAsyncOperation<EmailMailbox> CreateMailboxAsync(string accountName, string accountAddress, string userDataAccountId)
            => AsyncInfo.Run(() =>
            {
                var mailbox = new EmailMailbox { DisplayName = accountName, MailAddress = accountAddress };
                var account = UserDataAccountManager.Store.Find(userDataAccountId);
                lock (account.Mailboxes) account.Mailboxes.Add(mailbox);
                return mailbox;
            });
    }

    public sealed class EmailMailbox
    {
        private readonly EmailFolder _root = new() { Kind = EmailSpecialFolderKind.Root };

        /// <summary>
        /// A new mailbox holds its special folders under the root, each named after its kind.
        /// </summary>
        internal EmailMailbox()
        {
            foreach (var kind in new[] { EmailSpecialFolderKind.Inbox, EmailSpecialFolderKind.Outbox, EmailSpecialFolderKind.Drafts, EmailSpecialFolderKind.DeletedItems, EmailSpecialFolderKind.Sent })
            {
                _root.Children.Add(new EmailFolder { DisplayName = kind.ToString(), Kind = kind });
            }
        }

        public string DisplayName { get; set; } = "";
        public string MailAddress { get; set; } = "";

        public IAsyncOperation<EmailFolder> GetSpecialFolderAsync(EmailSpecialFolderKind folderType)
            => AsyncInfo.Run(() => folderType == EmailSpecialFolderKind.Root ? _root : _root.Children.First(f => f.Kind == folderType));
    }

    public sealed class EmailFolder
    {
        internal readonly List<EmailFolder> Children = new();
        private readonly List<EmailMessage> _messages = new();
        private static int _lastMessageId;

        internal EmailFolder()
        {
        }

        public string DisplayName { get; set; } = "";
        public EmailSpecialFolderKind Kind { get; internal init; } = EmailSpecialFolderKind.Other;

        public IAsyncOperation<EmailFolder> CreateFolderAsync(string name)
            => AsyncInfo.Run(() =>
            {
                var folder = new EmailFolder { DisplayName = name };
                lock (Children) Children.Add(folder);
                return folder;
            });

        public IAsyncOperation<IReadOnlyList<EmailFolder>> FindChildFoldersAsync()
            => AsyncInfo.Run<IReadOnlyList<EmailFolder>>(() => { lock (Children) return Children.ToList(); });

        /// <summary>
        /// A message saved for the first time gets its id here.
        /// </summary>
        public IAsyncAction SaveMessageAsync(EmailMessage message)
            => AsyncInfo.Run(() =>
            {
                lock (_messages)
                {
                    if (_messages.Contains(message)) return;
                    message.Id = Interlocked.Increment(ref _lastMessageId).ToString();
                    _messages.Add(message);
                }
            });

        /// <summary>
        /// Only Total is filled in here, while the platform's EmailItemCounts also reports the
        /// flagged, important and unread counts.
        /// </summary>
        public IAsyncOperation<EmailItemCounts> GetMessageCountsAsync()
            => AsyncInfo.Run(() => { lock (_messages) return new EmailItemCounts { Total = (uint)_messages.Count }; });

        /// <summary>
        /// The reader sees the messages present when it was made.
        /// </summary>
        public EmailMessageReader GetMessageReader()
        {
            lock (_messages) return new EmailMessageReader(_messages.ToList());
        }
    }

    public sealed class EmailItemCounts
    {
        public uint Total { get; internal set; }
    }

    public sealed class EmailMessageReader
    {
        private const int BatchSize = 50;
        private readonly List<EmailMessage> _messages;
        private int _position;

        internal EmailMessageReader(List<EmailMessage> messages) => _messages = messages;

        /// <summary>
        /// After the last message each batch comes back empty.
        /// </summary>
        public IAsyncOperation<EmailMessageBatch> ReadBatchAsync()
            => AsyncInfo.Run(() =>
            {
                lock (_messages)
                {
                    var batch = _messages.Skip(_position).Take(BatchSize).ToList();
                    _position += batch.Count;
                    // Status is always Success here, while the platform can also report server
                    // search errors in a batch's status.
                    return new EmailMessageBatch { Messages = batch, Status = EmailBatchStatus.Success };
                }
            });
    }

    public sealed class EmailMessageBatch
    {
        public IReadOnlyList<EmailMessage> Messages { get; internal set; }
        public EmailBatchStatus Status { get; internal set; }
    }

    public sealed class EmailMessage
    {
        private readonly Dictionary<EmailMessageBodyKind, IRandomAccessStreamReference> _bodies = new();

        public IList<EmailRecipient> To { get; } = new List<EmailRecipient>();
        public IList<EmailRecipient> CC { get; } = new List<EmailRecipient>();
        public IList<EmailRecipient> Bcc { get; } = new List<EmailRecipient>();
        public IList<EmailRecipient> ReplyTo { get; } = new List<EmailRecipient>();
        public EmailRecipient Sender { get; set; }
        public string Subject { get; set; } = "";
        public string Id { get; internal set; } = "";
        public string RemoteId { get; set; } = "";
        public bool IsRead { get; set; }
        public EmailFlagState FlagState { get; set; }
        public DateTimeOffset? SentTime { get; set; }
        public IList<EmailAttachment> Attachments { get; } = new List<EmailAttachment>();

        /// <summary>
        /// Null when the message has no body of that kind.
        /// </summary>
        public IRandomAccessStreamReference GetBodyStream(EmailMessageBodyKind type) => _bodies.GetValueOrDefault(type);

        public void SetBodyStream(EmailMessageBodyKind type, IRandomAccessStreamReference stream) => _bodies[type] = stream;
    }

    public sealed class EmailRecipient
    {
        /// <summary>
        /// Only the address is kept here, while the platform's EmailRecipient also carries a
        /// display name beside it.
        /// </summary>
        public EmailRecipient(string address) => Address = address;

        public string Address { get; set; }
    }

    public sealed class EmailAttachment
    {
        public EmailAttachment(string fileName, IRandomAccessStreamReference data, string mimeType)
        {
            FileName = fileName;
            Data = data;
            MimeType = mimeType;
        }

        public string FileName { get; set; }
        public string MimeType { get; set; }
        public string ContentLocation { get; set; } = "";
        public ulong EstimatedDownloadSizeInBytes { get; set; }
        public EmailAttachmentDownloadState DownloadState { get; set; }
        public IRandomAccessStreamReference Data { get; set; }
    }

    // The values are the platform's.
    public enum EmailSpecialFolderKind { Other = 0, Root = 1, Inbox = 2, Outbox = 3, Drafts = 4, DeletedItems = 5, Sent = 6 }

    public enum EmailBatchStatus { Success = 0 }

    public enum EmailFlagState { Unflagged = 0, Flagged = 1 }

    public enum EmailMessageBodyKind { PlainText = 0, Html = 1 }

    public enum EmailAttachmentDownloadState { NotDownloaded = 0, Downloading = 1, Downloaded = 2, Failed = 3 }
}
