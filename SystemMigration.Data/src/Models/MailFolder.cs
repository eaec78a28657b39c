namespace SystemMigration.Data.Models
{
    public class MailFolder
    {
        /// <summary>
        /// Path from the top of the mailbox, levels separated by a backslash.
        /// </summary>
        public string? Path { get; set; }
        /// <summary>
        /// Item count of the source folder, which can exceed the number of items in Messages.
        /// </summary>
        public int MessageCount { get; set; }
        /// <summary>
        /// Lazy sequence, read from the source only when enumerated.
        /// </summary>
        public IEnumerable<MailMessage>? Messages { get; set; }
    }
}
