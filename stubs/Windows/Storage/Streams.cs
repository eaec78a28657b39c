// Stands in for WinRT Windows.Storage.Streams (stream references and random-access streams) and for
// the projection's System.IO.WindowsRuntimeStreamExtensions that turn them into .NET streams and back.
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IInputStream : IDisposable
    {
    }

    public interface IRandomAccessStream : IInputStream
    {
    }

    public interface IRandomAccessStreamWithContentType : IRandomAccessStream
    {
    }

    public interface IRandomAccessStreamReference
    {
        IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync();
    }

    public sealed class RandomAccessStreamReference : IRandomAccessStreamReference
    {
        private readonly IRandomAccessStream _stream;

        private RandomAccessStreamReference(IRandomAccessStream stream) => _stream = stream;

        public static RandomAccessStreamReference CreateFromStream(IRandomAccessStream stream) => new(stream);

        /// <summary>
        /// Each open reads its own copy from the start, so a reader may dispose what it gets.
        /// </summary>
        public IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync()
            => AsyncInfo.Run<IRandomAccessStreamWithContentType>(() =>
            {
                var source = _stream.AsStream();
                var copy = new MemoryStream();
                source.Position = 0;
                source.CopyTo(copy);
                copy.Position = 0;
                return new NetRandomAccessStream(copy);
            });
    }

    internal sealed class NetRandomAccessStream : IRandomAccessStreamWithContentType
    {
        internal readonly Stream Stream;

        internal NetRandomAccessStream(Stream stream) => Stream = stream;

        public void Dispose() => Stream.Dispose();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        /// <summary>
        /// Only streams made by AsRandomAccessStream or OpenReadAsync pass this cast; any other
        /// implementation throws InvalidCastException, whereas the projection wraps any Windows
        /// Runtime stream.
        /// </summary>
        public static Stream AsStream(this IRandomAccessStream windowsRuntimeStream) => ((NetRandomAccessStream)windowsRuntimeStream).Stream;

        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream) => ((NetRandomAccessStream)windowsRuntimeStream).Stream;

        public static IRandomAccessStream AsRandomAccessStream(this Stream stream) => new NetRandomAccessStream(stream);
    }
}
