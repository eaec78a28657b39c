/*
 * Holds one message as a source reads it. Body is in the form Format names, and Attachments starts
 * empty and is filled by the provider.
 */
namespace SystemMigration.Data.Models
{
    /// <summary>
    /// One message; address fields hold the addresses as one line of text.
    /// </summary>
    public class MailMessage
    {
        public string? To { get; set; }
        public string? Cc { get; set; }
        public string? Bcc { get; set; }
        public string? ReplyTo { get; set; }
        public string? From { get; set; }
        public string? Subject { get; set; }
        public DateTime Date { get; set; }
        public string? MessageId { get; set; }
        /// <summary>
        /// The Outlook converter sets this to the item's EntryID.
        /// </summary>
        public string? RemoteId { get; set; }
        public bool IsRead { get; set; }
        public bool IsFlagged { get; set; }
        public int PriorityLevel { get; set; }
        public MailMessageFormat Format { get; set; }
        public string? Body { get; set; }
        public List<MailAttachment> Attachments { get; } = new();
    }
}
