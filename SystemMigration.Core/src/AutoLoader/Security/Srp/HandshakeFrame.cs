using System.Text;

namespace SystemMigration.Core.AutoLoader.Security.Srp;

public class HandshakeFrame
{
    /// <summary>
    ///     The type of this frame.
    /// </summary>
    public FrameType Type { get; private init; }

    public byte[] Data { get; private init; }

    private HandshakeFrame()
    {
    }

    /// <summary>
    ///     Reads a handshake frame from the stream.
    /// </summary>
    /// <param name="stream">The stream to read from.</param>
    /// <returns>A <see cref="HandshakeFrame" /> instance.</returns>
    public static HandshakeFrame ReadFromStream(Stream stream)
    {
        // Leave the stream open so the caller can keep reading later frames from the same
        // connection.
        using var reader = new BinaryReader(stream, Encoding.Default, true);

        // Frame layout is one type byte, a four-byte length, then that many data bytes. The type
        // byte is not checked against defined values.
        var frameType = (FrameType)reader.ReadByte();

        // The next bytes describe the length of the data that follows:

        var dataLength = reader.ReadInt32();

        // A negative length would otherwise reach ReadBytes and throw there with a less useful
        // message.
        if (dataLength < 0)
        {
            throw new InvalidDataException($"Invalid data length {dataLength} in frame of type {frameType:G}");
        }

        // Attempt to read the full data buffer from the stream:

        var dataBytes = ReadData(reader, dataLength);

        // If there are less bytes read than expected

        if (dataBytes.Length < dataLength)
        {
            // We got an unexpected end-of-stream

            throw new EndOfStreamException($"Reached end of stream while reading frame of type {frameType:G}");
        }

        return new HandshakeFrame
        {
            Type = frameType,
            Data = dataBytes
        };
    }

    /// <summary>
    /// Returns fewer bytes than requested when the stream ends early, and the caller treats that as
    /// truncation.
    /// </summary>
    private static byte[] ReadData(BinaryReader reader, int length)
    {
        const int chunkSize = 81920;

        // Small payloads are read in one call. Larger ones are read in chunks so a forged length
        // does not allocate its full size up front.
        if (length <= chunkSize)
        {
            return reader.ReadBytes(length);
        }

        // Grow the buffer only as data actually arrives:
        using var buffer = new MemoryStream();

        while (buffer.Length < length)
        {
            var chunk = reader.ReadBytes((int)Math.Min(chunkSize, length - buffer.Length));

            // An empty chunk means end of stream. Stop here and let the caller report the short
            // read.
            if (chunk.Length == 0)
            {
                break;
            }

            buffer.Write(chunk, 0, chunk.Length);
        }

        return buffer.ToArray();
    }

    public static void WriteToStream(Stream stream, FrameType type, byte[] data)
    {
        using var writer = new BinaryWriter(stream, Encoding.Default, true);

        writer.Write((byte)type);
        // Writes the length in host byte order, which matches what BinaryReader.ReadInt32 expects
        // on little-endian machines.
        writer.Write(BitConverter.GetBytes(data.Length));
        writer.Write(data);
    }
}
