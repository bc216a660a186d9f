/*
 * Parses the 512 bytes at an offset as a Master Boot Record: the 440-byte boot loader area, the
 * 32-bit little-endian disk signature at 0x1B8, and the four 16-byte partition entries from 0x1BE,
 * each decoded by PartitionEntry. Entries of type Empty are dropped, so Partitions holds between
 * zero and four entries, in table order.
 */
using System;
using System.Collections.Generic;

namespace LanteVio.Formats.MBR
{
    /// <summary>
    /// Implements a Master Boot Record (MBR) in raw disks.
    /// </summary>
    public class MBR
    {
        public MBR(byte[] buffer):this(buffer, 0)
        {
        }

        public MBR(byte[] buffer, int offset)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            // Everything read lies within the 512 bytes from offset; the last entry ends at 0x1FE.
            if (buffer.Length - offset < 512) throw new ArgumentOutOfRangeException("offset");

            _BootLoader = new byte[440];
            Buffer.BlockCopy(buffer, offset, _BootLoader, 0, _BootLoader.Length);
            // Least significant byte first: bytes 78 56 34 12 give 0x12345678.
            _DiskSignature = (uint)buffer[offset + 0x01B8] |
                             (uint)buffer[offset + 0x01B9] << 8 |
                             (uint)buffer[offset + 0x01BA] << 16 |
                             (uint)buffer[offset + 0x01BB] << 24;

            _Partitions = new List<PartitionEntry>();
            for (int i = 0; i < 4; i++)
            {
                byte[] partition = new byte[16];
                // Entry i starts at 0x1BE + 16 * i, so the four slots begin at 0x1BE, 0x1CE, 0x1DE
                // and 0x1EE.
                Buffer.BlockCopy(buffer, offset + 0x01BE + (partition.Length * i), partition, 0, partition.Length);
                PartitionEntry pe = new PartitionEntry(partition);
                if (pe.Type != PartitionEntry.PartitionType.Empty)
                {
                    _Partitions.Add(pe);
                }
            }
        }

        public IEnumerable<PartitionEntry> Partitions
        {
            get
            {
                return _Partitions;
            }
        }

        #region Declarations
        private byte[] _BootLoader;
        private uint _DiskSignature;
        private List<PartitionEntry> _Partitions;
        #endregion
    }
}
