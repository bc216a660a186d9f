/*
 * Reads a WAV stream in one exact layout: a RIFF header, a 16-byte "fmt " chunk for 16-bit PCM,
 * and then the "data" chunk directly after it. The whole sample block is loaded into Data, and any
 * other layout throws FormatException.
 */
using System;
using System.IO;

namespace LanteVio
{
    public class WAVReader
    {
        private Stream _Stream;
        public WAVReader(Stream stream)
        {
            _Stream = stream;

            // The header fields are read strictly in file order, with no chunk searching. For
            // example, an extra chunk before "data" fails the check.
            ExpectBytes(new byte[4] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
            //file size
            uint size = ReadUInt32();
            ExpectBytes(new byte[4] { (byte)'W', (byte)'A', (byte)'V', (byte)'E' });
            ExpectBytes(new byte[4] { (byte)'f', (byte)'m', (byte)'t', (byte)' ' }); //fmt 
            // The fmt chunk size must be exactly 16, stored little-endian.
            ExpectBytes(new byte[4] { (byte)16, (byte)0, (byte)0, (byte)0 });//wave format size

            // Only 16-bit PCM (format 1) is taken, as the samples are read as 16-bit values.
            ushort format = ReadUInt16();
            // Channel count and rates are read only to move past them and are not checked.
            ushort channels = ReadUInt16();
            uint samplesPerSecond = ReadUInt32();
            uint averageBytesPerSecond = ReadUInt32();
            ushort blockAlign = ReadUInt16();
            ushort bitsPerSample = ReadUInt16();
            if (format != 1 || bitsPerSample != 16)
                throw new FormatException();


            ExpectBytes(new byte[4] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
            uint dataSize = ReadUInt32();

            // Data holds raw little-endian sample bytes, with the channels interleaved if the file
            // has more than one.
            Data = ReadBytes((int)dataSize);
        }
        /// <summary>
        /// Reads exactly count bytes and returns them, or throws an exception if not possible
        /// </summary>
        /// <param name="count"></param>
        /// <returns></returns>
        private byte[] ReadBytes(int count)
        {
            // Stream.Read may return fewer bytes than requested, so reading repeats until the
            // count is filled.
            byte[] ret = new byte[count];
            int read = 0;
            while (read < count)
            {
                int thisread = _Stream.Read(ret, read, count - read);
                // A return of 0 means the stream ended early, which counts as a malformed file.
                if (thisread <= 0)
                    throw new FormatException();
                read += thisread;
            }
            return ret;
        }
        private uint ReadUInt32()
        {
            byte[] data = ReadBytes(4);
            // Little-endian. For example, bytes 10 00 00 00 give 16.
            return ((uint)data[3] << 24) | ((uint)data[2] << 16) | ((uint)data[1] << 8) | (uint)data[0];
        }
        private ushort ReadUInt16()
        {
            byte[] data = ReadBytes(2);
            // Little-endian. For example, bytes 01 00 give 1.
            return (ushort)((data[1] << 8) | data[0]);
        }
        private void ExpectBytes(byte[] expected)
        {
            // Bytes are compared one by one, and the first mismatch throws.
            byte[] got = ReadBytes(expected.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                if (got[i] != expected[i])
                    throw new FormatException();
            }
        }
        public byte[] Data { get; set; }
    }
}
