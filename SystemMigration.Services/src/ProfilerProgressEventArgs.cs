namespace SystemMigration.Services
{
    /// <summary>
    /// Completed and total counts describe progress within CurrentComponentName.
    /// </summary>
    public class ProfilerProgressEventArgs : EventArgs
    {
        public string CurrentComponentName { get; set; }
        public int CompletedItems { get; set; }
        public int TotalItems { get; set; }
    }
}
