// Stands in for WinRT Windows.Storage.Provider sync roots (StorageProviderSyncRootManager,
// StorageProviderSyncRootInfo): the cloud sync roots registered on this machine are in-memory
// state that a sync provider (a caller) fills through Register.
namespace Windows.Storage.Provider
{
    public sealed class StorageProviderSyncRootInfo
    {
        /// <summary>
        /// provider!user-SID!account, as a sync provider names its root.
        /// </summary>
        public string Id { get; set; }

        public IStorageFolder Path { get; set; }

        public string DisplayNameResource { get; set; }
    }

    public static class StorageProviderSyncRootManager
    {
        private static readonly List<StorageProviderSyncRootInfo> SyncRoots = new();

        /// <summary>
        /// Adds the root, or replaces the one registered under the same id.
        /// </summary>
        public static void Register(StorageProviderSyncRootInfo syncRootInformation)
        {
            lock (SyncRoots)
            {
                SyncRoots.RemoveAll(root => root.Id == syncRootInformation.Id);
                SyncRoots.Add(syncRootInformation);
            }
        }

        public static void Unregister(string id)
        {
            lock (SyncRoots) SyncRoots.RemoveAll(root => root.Id == id);
        }

        public static IReadOnlyList<StorageProviderSyncRootInfo> GetCurrentSyncRoots()
        {
            lock (SyncRoots) return SyncRoots.ToList();
        }
    }
}
