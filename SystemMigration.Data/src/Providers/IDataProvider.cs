namespace SystemMigration.Data.Providers
{
    /// <summary>
    /// One source of items of one kind, such as the contacts of Outlook.
    /// </summary>
    public interface IDataProvider<out T>
    {
        /// <summary>
        /// Fixed name of the source, used in archive paths.
        /// </summary>
        string Source { get; }
        string LocalizedSource { get; }
        /// <summary>
        /// Lazy: the source is read as the sequence is enumerated.
        /// </summary>
        IEnumerable<T> EnumerateItems(CancellationToken cancellationToken);
    }
}
