/*
 * Holds archive files in arrival order while their summed size stays within MaximumSize. Enqueue
 * adds a file's size, then evicts the oldest files until the total fits.
 */
using System.Collections.Generic;
using Stream = System.IO.Stream;

namespace SystemMigration.Core
{
    internal class FileBuffer
    {
        private readonly Queue<Archives.File> _files;

        private long _currentSize;

        /// <summary>
        /// Defaults to 0, so until it is set, every file with a positive size is evicted as soon as
        /// it is enqueued.
        /// </summary>
        public int MaximumSize { get; set; }

        public IEnumerable<Archives.File> Files => _files;

        public FileBuffer()
        {
            _files = new Queue<Archives.File>();
        }

        public void Enqueue(Archives.File file)
        {
            _files.Enqueue(file);
            // Sizes are summed as long, so a file over 2 GB does not overflow the running total.
            _currentSize += file.GetFileSize();

            ShrinkIfNecessary();
        }

        private void ShrinkIfNecessary()
        {
            while (_currentSize > MaximumSize)
            {
                var file = _files.Dequeue();
                _currentSize -= file.GetFileSize();
            }
        }
    }
}
