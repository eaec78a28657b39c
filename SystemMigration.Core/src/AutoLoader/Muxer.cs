using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DrasaZa;
using SystemMigration.Core.AutoLoader.Security;

namespace SystemMigration.Core.AutoLoader
{
    /// <summary>
    /// Carries many streams over the one secured payload connection.
    ///
    /// Frame format (this project's own; both directions, integers little-endian):
    ///     u32 streamId | u8 type | u32 length | length bytes
    /// type 0 Open:  the sender opened the stream. The payload is empty for a stream opened on its own,
    ///               or the u32 id of the stream it is paired with (CreatePairedStream).
    /// type 1 Data:  the bytes of one Write on the stream.
    /// type 2 Close: the sender closed the stream; the receiver's reads return what is buffered, then end.
    /// The peer opens streams with odd ids and this side with even ids, so ids never clash.
    /// </summary>
    public class Muxer
    {
        public delegate void NewIncomingStreamHandler(Muxer muxer, IMuxerStream stream);

        public delegate void InterruptedHandler(Muxer muxer);

        public event NewIncomingStreamHandler NewIncomingStreamEvent;
        public event InterruptedHandler InterruptedEvent;

        private enum FrameType : byte
        {
            Open = 0,
            Data = 1,
            Close = 2,
        }

        private const int FrameHeaderSize = 9;
        private const int StreamBufferSize = 1024 * 1024;

        private readonly ISecurityProvider _securityProvider;
        private readonly Dictionary<uint, MuxedStream> _streams = new Dictionary<uint, MuxedStream>();
        private readonly object _writeLock = new object();
        private uint _lastStreamId;

        public Muxer(ISecurityProvider securityProvider)
        {
            _securityProvider = securityProvider;
        }

        /// <summary>
        /// Starts reading frames on a thread of its own, until the connection ends.
        /// </summary>
        public bool Start()
        {
            Stream stream = _securityProvider.GetStream();
            if (stream == null)
                return false;

            new Thread(() => ReadFrames(stream)) { Name = "Muxer", IsBackground = true }.Start();
            return true;
        }

        private void ReadFrames(Stream stream)
        {
            try
            {
                byte[] header = new byte[FrameHeaderSize];
                while (true)
                {
                    stream.ReadExactly(header);
                    uint streamId = BitConverter.ToUInt32(header, 0);
                    var type = (FrameType) header[4];
                    byte[] payload = new byte[BitConverter.ToUInt32(header, 5)];
                    stream.ReadExactly(payload);

                    MuxedStream muxedStream;
                    lock (_streams)
                    {
                        _streams.TryGetValue(streamId, out muxedStream);
                        if (type == FrameType.Open)
                            _streams[streamId] = muxedStream = new MuxedStream(this, streamId);
                        else if (type == FrameType.Close)
                            _streams.Remove(streamId);
                    }

                    if (type == FrameType.Open)
                        NewIncomingStreamEvent?.Invoke(this, muxedStream);
                    else if (type == FrameType.Data)
                        muxedStream?.Pipe.Write(payload);
                    else if (type == FrameType.Close)
                        muxedStream?.Pipe.Close();
                }
            }
            catch (Exception e)
            {
                Logging.Log("Muxer: connection ended: {0}", e.Message);
            }

            lock (_streams)
            {
                foreach (MuxedStream muxedStream in _streams.Values)
                    muxedStream.Pipe.Close();
                _streams.Clear();
            }

            InterruptedEvent?.Invoke(this);
        }

        private MuxedStream OpenStream(uint pairedStreamId)
        {
            MuxedStream muxedStream;
            lock (_streams)
            {
                _lastStreamId += 2;
                muxedStream = new MuxedStream(this, _lastStreamId);
                _streams[muxedStream.Id] = muxedStream;
            }

            WriteFrame(muxedStream.Id, FrameType.Open, BitConverter.GetBytes(pairedStreamId), 0, 4);
            return muxedStream;
        }

        private void WriteFrame(uint streamId, FrameType type, byte[] buffer, int offset, int count)
        {
            byte[] frame = new byte[FrameHeaderSize + count];
            BitConverter.TryWriteBytes(frame.AsSpan(0, 4), streamId);
            frame[4] = (byte) type;
            BitConverter.TryWriteBytes(frame.AsSpan(5, 4), (uint) count);
            Buffer.BlockCopy(buffer, offset, frame, FrameHeaderSize, count);

            lock (_writeLock)
            {
                _securityProvider.GetStream().Write(frame, 0, frame.Length);
            }
        }

        /// <summary>
        /// One stream of the muxer. Reads come from what the peer sent on it, writes go out as frames.
        /// </summary>
        private class MuxedStream : IMuxerStream
        {
            private readonly Muxer _muxer;
            private bool _closed;

            public MuxedStream(Muxer muxer, uint id)
            {
                _muxer = muxer;
                Id = id;
            }

            public uint Id { get; }

            public Pipe Pipe { get; } = new Pipe(StreamBufferSize);

            public int Read(byte[] buffer, int offset, int count)
            {
                return Pipe.Read(buffer, offset, count);
            }

            public byte[] Read(int count)
            {
                byte[] bytes = new byte[count];
                for (int offset = 0; offset < count;)
                {
                    int read = Pipe.Read(bytes, offset, count - offset);
                    if (read == 0)
                        throw new EndOfStreamException($"Muxer stream {Id} ended after {offset} of {count} bytes");
                    offset += read;
                }

                return bytes;
            }

            public void Write(byte[] buffer, int offset, int count)
            {
                if (_closed)
                    throw new IOException($"Muxer stream {Id} is closed");
                if (count > 0)
                    _muxer.WriteFrame(Id, FrameType.Data, buffer, offset, count);
            }

            public void Close()
            {
                if (_closed)
                    return;
                _closed = true;
                Pipe.Close();
                lock (_muxer._streams)
                    _muxer._streams.Remove(Id);

                try
                {
                    _muxer.WriteFrame(Id, FrameType.Close, Array.Empty<byte>(), 0, 0);
                }
                catch (Exception e)
                {
                    Logging.Log("Muxer: failed to close stream {0}: {1}", Id, e.Message);
                }
            }

            public IMuxerStream CreatePairedStream()
            {
                return _muxer.OpenStream(Id);
            }
        }
    }
}
