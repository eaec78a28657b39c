/*
 * Passes bytes from a writing thread to a reading thread through a fixed-size ring buffer guarded
 * by one monitor lock. Read waits while the buffer is empty and Write while it is full, and each
 * change of state pulses all waiters so the other side checks again. Close ends both waits: reads
 * drain what is left, and writes then fail.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SystemMigration.Core.AutoLoader
{
    /// <summary>
    /// A bounded byte queue between a writing and a reading thread. Read blocks until at least one
    /// byte is queued and Write blocks while the queue is full; either throws TimeoutException when
    /// its timeout passes first. After Close, reads return what is still queued, then 0, and writes
    /// throw.
    /// </summary>
    public class Pipe
    {
        private readonly byte[] _buffer;
        private readonly object _lock = new object();
        /// <summary>
        /// _start is the index of the oldest queued byte and _count is how many follow it, wrapping
        /// past the array's end.
        /// </summary>
        private int _start;
        private int _count;
        private bool _closed;

        public TimeSpan ReadTimeout { get; set; } = Timeout.InfiniteTimeSpan;
        public TimeSpan WriteTimeout { get; set; } = Timeout.InfiniteTimeSpan;

        public Pipe(int capacity)
        {
            _buffer = new byte[capacity];
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (_lock)
            {
                // One stopwatch per call, so repeated waits share a single deadline instead of
                // each restarting the timeout.
                Stopwatch waited = Stopwatch.StartNew();
                while (_count == 0 && !_closed)
                    Wait(ReadTimeout, waited, "read");

                int read = Math.Min(count, _count);
                // Copies in two pieces when the data wraps: capacity 8, _start 6, _count 4 and
                // count 10 give read 4 and first 2 (indexes 6-7), then 2 more from index 0, and
                // _start ends at 2.
                int first = Math.Min(read, _buffer.Length - _start);
                Buffer.BlockCopy(_buffer, _start, buffer, offset, first);
                Buffer.BlockCopy(_buffer, 0, buffer, offset + first, read - first);
                _start = (_start + read) % _buffer.Length;
                _count -= read;
                // Wakes writers blocked on a full buffer.
                Monitor.PulseAll(_lock);
                return read;
            }
        }

        public void Write(byte[] data)
        {
            lock (_lock)
            {
                Stopwatch waited = Stopwatch.StartNew();
                int offset = 0;
                while (offset < data.Length)
                {
                    // Data larger than the free space goes in chunks with waits between them, so
                    // the call returns only once the reader has drained enough room.
                    while (_count == _buffer.Length && !_closed)
                        Wait(WriteTimeout, waited, "write");
                    if (_closed)
                        throw new IOException("Pipe is closed");

                    int written = Math.Min(data.Length - offset, _buffer.Length - _count);
                    // end is the first free slot: _start 2 and _count 3 in 8 bytes give 5.
                    int end = (_start + _count) % _buffer.Length;
                    int first = Math.Min(written, _buffer.Length - end);
                    Buffer.BlockCopy(data, offset, _buffer, end, first);
                    Buffer.BlockCopy(data, offset + first, _buffer, 0, written - first);
                    _count += written;
                    offset += written;
                    Monitor.PulseAll(_lock);
                }
            }
        }

        public void Close()
        {
            lock (_lock)
            {
                _closed = true;
                Monitor.PulseAll(_lock);
            }
        }

        private void Wait(TimeSpan timeout, Stopwatch waited, string operation)
        {
            if (timeout == Timeout.InfiniteTimeSpan)
            {
                Monitor.Wait(_lock);
                return;
            }

            // The time left is measured from the start of the whole Read or Write; a false
            // Monitor.Wait means no pulse came before it ran out.
            TimeSpan left = timeout - waited.Elapsed;
            if (left <= TimeSpan.Zero || !Monitor.Wait(_lock, left))
                throw new TimeoutException($"Pipe {operation} timed out after {timeout}");
        }
    }
}
