// Stands in for WinRT Windows.Storage.Streams.IBuffer, DataWriter and DataReader, and for the
// projection's System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions: a buffer
// holds the bytes written into it.
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes) => Bytes = bytes;

        public uint Length => (uint)Bytes.Length;
    }

    public sealed class DataWriter
    {
        private readonly MemoryStream _data = new();

        public void WriteBytes(byte[] value) => _data.Write(value);

        /// <summary>The bytes written so far, as a buffer; the writer starts empty again.</summary>
        public IBuffer DetachBuffer()
        {
            var buffer = new ByteBuffer(_data.ToArray());
            _data.SetLength(0);
            return buffer;
        }
    }

    public sealed class DataReader
    {
        private readonly byte[] _bytes;
        private int _position;

        private DataReader(byte[] bytes) => _bytes = bytes;

        public static DataReader FromBuffer(IBuffer buffer) => new(((ByteBuffer)buffer).Bytes);

        /// <summary>Fills the array with the next bytes; throws when fewer are left.</summary>
        public void ReadBytes(byte[] value)
        {
            if (_bytes.Length - _position < value.Length) throw new EndOfStreamException("The buffer holds fewer bytes");
            Array.Copy(_bytes, _position, value, 0, value.Length);
            _position += value.Length;
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ByteBuffer(source);

        public static byte[] ToArray(this IBuffer source) => ((ByteBuffer)source).Bytes.ToArray();
    }
}
