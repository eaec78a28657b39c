// Stands in for WinRT Windows.Storage folders (IStorageItem, IStorageFolder, StorageFolder): a folder
// of this machine's file system, opened by its path.
using Windows.Foundation;

namespace Windows.Storage
{
    public interface IStorageItem
    {
        string Name { get; }
        string Path { get; }
    }

    public interface IStorageFolder : IStorageItem
    {
    }

    public sealed class StorageFolder : IStorageFolder
    {
        private StorageFolder(string path) => Path = path;

        public string Name => global::System.IO.Path.GetFileName(Path);

        public string Path { get; }

        /// <summary>
        /// Fails, as on Windows, when no folder is at the path.
        /// </summary>
        public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync(string path)
            => AsyncInfo.Run(() => Directory.Exists(path)
                ? new StorageFolder(global::System.IO.Path.GetFullPath(path))
                : throw new FileNotFoundException("No folder at the path.", path));
    }
}
