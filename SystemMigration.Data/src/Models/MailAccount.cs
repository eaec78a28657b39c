using SystemMigration.Data.Serialization;

namespace SystemMigration.Data.Models
{
    /// <summary>
    /// One mail account; its properties but Folders become the account component's attributes.
    /// </summary>
    public class MailAccount
    {
        public string? SourceMailClient { get; set; }
        public string? AccountName { get; set; }
        public string? DisplayName { get; set; }
        public string? EmailAddress { get; set; }
        public string? IncomingUsername { get; set; }
        public string? OutgoingUsername { get; set; }
        public string? AccountType { get; set; }
        /// <summary>
        /// Paths of the special folders, in the same form as MailFolder.Path.
        /// </summary>
        public string? DefaultInboxPath { get; set; }
        public string? DefaultDraftboxPath { get; set; }
        public string? DefaultOutboxPath { get; set; }
        public string? DefaultSentboxPath { get; set; }
        public string? DefaultJunkboxPath { get; set; }
        public string? DefaultTrashboxPath { get; set; }
        /// <summary>
        /// The mail itself, written as message files rather than as attributes.
        /// </summary>
        [Ignore]
        public List<MailFolder>? Folders { get; set; }
    }
}
