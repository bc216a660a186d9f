/*
 * Writes a classic pcap capture to a stream. The constructor emits the 24-byte file header
 * immediately, so records written afterwards with WriteRecord follow it in order. All fields use
 * machine byte order through BitConverter, the same order PcapReader expects when it checks the
 * magic.
 */
using System;
using System.IO;

namespace LanteVio.Formats.Pcap
{
    public class PcapWriter
    {
        private Stream _Stream;

        public PcapWriter(Stream stream)
        {
            _Stream = stream;

            //Write pcap stream header
            uint magic = 0xa1b2c3d4;
            ushort versionMajor = 2;
            ushort versionMinor = 4;
            int thisZone = 0;
            uint sigFigs = 0;
            // Snapshot length of 65535 bytes per record.
            uint snapLen = 0xFFFF;
            uint network = 1; //encapsulated in ethernet

            WriteUInt32(magic);
            WriteUInt16(versionMajor);
            WriteUInt16(versionMinor);
            WriteInt32(thisZone);
            WriteUInt32(sigFigs);
            WriteUInt32(snapLen);
            WriteUInt32(network);
        }

        public void WriteRecord(PcapRecord record)
        {
            TimeSpan timeDiff = record.TimeStamp.ToUniversalTime() - PcapRecord.UnixTime;
            // Whole seconds since the epoch, truncated toward zero.
            uint timestampSeconds = (uint)timeDiff.TotalSeconds;
            // Only millisecond precision survives: an offset of 1.234567 s is written as 1 s and
            // 234000 µs.
            uint timestampMicroseconds = (uint)timeDiff.Milliseconds * 1000;
            // The captured length comes from the data itself, while the original length is taken
            // from TotalLength, so the two can differ.
            uint includedSize = (uint)record.Data.Length;
            uint actualSize = record.TotalLength;

            WriteUInt32(timestampSeconds);
            WriteUInt32(timestampMicroseconds);
            WriteUInt32(includedSize);
            WriteUInt32(actualSize);
            WriteBytes(record.Data);
        }

        private void WriteBytes(byte[] buffer)
        {
            _Stream.Write(buffer, 0, buffer.Length);
        }

        private void WriteInt32(Int32 value)
        {
            WriteBytes(BitConverter.GetBytes(value));
        }

        private void WriteUInt32(UInt32 value)
        {
            WriteBytes(BitConverter.GetBytes(value));
        }

        private void WriteUInt16(UInt16 value)
        {
            WriteBytes(BitConverter.GetBytes(value));
        }
    }
}
