/*
 * Reads a classic pcap capture from a stream one packet record at a time. The constructor reads
 * and checks the 24-byte file header at once, so the stream must be positioned at its start. Each
 * ReadRecord call then consumes one 16-byte record header plus the captured bytes. Every read goes
 * through ReadBytes, which throws on a short stream, and ReadRecord turns any such failure into a
 * permanent end-of-stream state.
 */
using System;
using System.IO;
using LanteVio.Protocols.Ethernet;

namespace LanteVio.Formats.Pcap
{
    public class PcapReader
    {
        private Stream _Stream;
        /// <summary>
        /// ReadRecord sets this on its first failed read. Once it is set, later calls return null
        /// without touching the stream.
        /// </summary>
        private bool _EndOfStream;
        private static DateTime UnixTime;


        public PcapReader(Stream s)
        {
            _EndOfStream = false;
            _Stream = s;
            ReadHeader();
        }

        static PcapReader()
        {
            DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            UnixTime = baseTime.ToUniversalTime();
        }

        private void ReadHeader()
        {
            uint magic = ReadUInt32();
            // The magic is decoded in machine byte order, so a file written in the other byte
            // order fails this check and the constructor throws.
            if (magic != 0xa1b2c3d4)
            {
                throw new Exception();
            }
            // Version (2 + 2), zone, sigfigs, snaplen and link type make up the remaining 20
            // header bytes.
            ReadBytes(20); //ignore other fields
        }

        public PcapRecord ReadRecord()
        {
            if (_EndOfStream == true)
            {
                return null;
            }
            try
            {
                uint timestampSeconds = ReadUInt32();
                uint timestampMicroseconds = ReadUInt32();
                uint lenCaptured = ReadUInt32();
                uint lenActual = ReadUInt32();
                byte[] data = ReadBytes((int)lenCaptured);
                PcapRecord record = new PcapRecord();
                // Microseconds are truncated to whole milliseconds, e.g. 1234567 µs becomes 1234
                // ms.
                record.TimeStamp = UnixTime.Add(new TimeSpan(0, 0, 0, (int)timestampSeconds, (int)(timestampMicroseconds / 1000)));
                record.TotalLength = lenActual;
                record.Data = data;
                return record;
            }
            catch
            {
                // A record cut off partway is treated the same as a clean end of file: both return
                // null here.
                _EndOfStream = true;
                return null;
            }
        }

        private byte[] ReadBytes(int count)
        {
            if (count < 0)
            {
                throw new Exception();
            }
            // The buffer starts at no more than 64 KiB and doubles as data actually arrives, up to
            // count. A length of 200000 grows 65536, 131072, 200000, and a count of 0 returns an
            // empty array.
            byte[] buffer = new byte[Math.Min(count, 65536)];
            int offset = 0;
            while (offset < count)
            {
                if (offset == buffer.Length)
                {
                    Array.Resize(ref buffer, (int)Math.Min((long)count, (long)buffer.Length * 2));
                }
                int length = _Stream.Read(buffer, offset, buffer.Length - offset);
                // Read returning 0 means the stream ended before count bytes arrived. The
                // exception lets ReadRecord mark the end of the stream.
                if (length <= 0)
                {
                    throw new Exception();
                }
                offset += length;
            }
            return buffer;
        }

        private Int32 ReadInt32()
        {
            return BitConverter.ToInt32(ReadBytes(4), 0);
        }

        private UInt32 ReadUInt32()
        {
            return BitConverter.ToUInt32(ReadBytes(4), 0);
        }

        private UInt16 ReadUInt16()
        {
            return BitConverter.ToUInt16(ReadBytes(2), 0);
        }
    }
}
