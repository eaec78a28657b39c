namespace SystemMigration.Data.Models
{
    /// <summary>
    /// The form MailMessage.Body is in.
    /// </summary>
    public enum MailMessageFormat
    {
        Plain,
        Html,
        Rtf
    }
}
