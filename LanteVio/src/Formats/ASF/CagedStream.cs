using System;
using System.IO;

namespace LanteVio.Formats.ASF
{
    /// <summary>
    /// Caged Stream allows another stream to be accessed as if it starts at position 0 when read/writing (sort of).
    /// Use to access parts of a stream that exist at a specific position and length.
    /// </summary>
    internal class CagedStream: Stream
    {
        /// <summary>
        /// The base stream is shared and not owned: this class moves its position but never closes
        /// or disposes it.
        /// </summary>
        private Stream _BaseStream;
        private long _Length;
        private long _StartPosition;

        public CagedStream(Stream baseStream, long length)
        {
            _BaseStream = baseStream;
            _Length = length;
            // The cage's origin is wherever the base stream sits at construction, so position the
            // base stream before creating the cage.
            _StartPosition = baseStream.Position;
        }

        public override bool CanRead
        {
            get { return _BaseStream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return _BaseStream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return _BaseStream.CanWrite; }
        }

        public override void Flush()
        {
            _BaseStream.Flush();
        }

        public override long Length
        {
            get { return _Length; }
        }

        public override long Position
        {
            // Positions are relative to that origin: if the cage starts at base offset 1000 and
            // the base is at 1024, Position is 24. Setting 24 moves the base back to 1024.
            get { return _BaseStream.Position - _StartPosition; }
            set { _BaseStream.Position = value + _StartPosition; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
