/*
 * Decodes one 16-byte MBR partition entry into its type (byte 4), first sector (bytes 8-11) and
 * sector count (bytes 12-15), the last two little-endian.
 */
using System;

namespace LanteVio.Formats.MBR
{
    /// <summary>
    /// Implements a Partition Entry in a MBR.
    /// </summary>
    public class PartitionEntry
    {
        public PartitionEntry(byte[] buffer)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            // Only the first 16 bytes are read, so longer buffers are accepted.
            if (buffer.Length < 16) throw new ArgumentOutOfRangeException("buffer.length");

            byte bootable = buffer[0x00];
            // Any byte casts to PartitionType, even values with no named member.
            _Type = (PartitionType)buffer[0x04];
            // Bytes 8..11 of 00 08 00 00 give 0x800, that is, first sector 2048.
            _FirstSector = (uint)buffer[0x0b] << 24 |
                           (uint)buffer[0x0a] << 16 |
                           (uint)buffer[0x09] << 8 |
                           (uint)buffer[0x08];
            // Same little-endian layout as FirstSector, over bytes 12..15.
            _SectorCount = (uint)buffer[0x0f] << 24 |
                           (uint)buffer[0x0e] << 16 |
                           (uint)buffer[0x0d] << 8 |
                           (uint)buffer[0x0c];
        }

        public PartitionType Type { get { return _Type; } }
        public uint FirstSector { get { return _FirstSector; } }
        public uint SectorCount { get { return _SectorCount; } }
        private PartitionType _Type;
        private uint _FirstSector;
        private uint _SectorCount;

        /// <summary>
        /// MBR compares only against Empty, which it uses to drop vacant slots.
        /// </summary>
        public enum PartitionType
        {
            Empty = 0x00,
            FAT12 = 0x01,
            XENIXroot = 0x02,
            XENIXusr = 0x03,
            FAT16 = 0x04,
            ExtendedPartition = 0x05,
            FAT16Large = 0x06,
            NTFS = 0x07,
            FAT32 = 0x0b,
            ExtendedPartitionBIOS = 0x0f
        }
    }
}
