namespace SystemMigration.Data.Models
{
    public class MailAttachment
    {
        public string? DisplayName { get; set; }
        public string? FileName { get; set; }
        public string? MimeType { get; set; }
        /// <summary>
        /// The attachment's bytes as base64 text.
        /// </summary>
        public string? Base64Data { get; set; }
    }
}
