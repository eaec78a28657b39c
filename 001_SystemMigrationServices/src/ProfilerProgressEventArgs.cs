namespace SystemMigration.Services.Messaging.Messages
{
    /// <summary>
    /// Completed and total counts describe progress within ComponentName.
    /// </summary>
    public class ProfilerStatusChangedMessage
    {
        public string ComponentName { get; set; }
        public int CompletedItems { get; set; }
        public int TotalItems { get; set; }
    }
}
