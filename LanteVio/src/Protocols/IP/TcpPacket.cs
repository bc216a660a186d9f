/*
 * Parses a TCP segment into its ports and the payload after its header, returning null for input
 * that is too short or has an invalid header length.
 */
using System;

namespace LanteVio.Protocols.IP
{
    public class TcpPacket : TransferPacket
    {
        public TcpPacket()
        {
        }

        /// <summary>
        /// These three properties hide the TransferPacket members of the same names. FromByte sets
        /// only these, so a TransferPacket-typed reference sees its own separate properties.
        /// </summary>
        public byte[] Payload { get; set; }
        public UInt16 SourcePort { get; set; }
        public UInt16 DestinationPort { get; set; }

        public static TcpPacket FromByte(byte[] data)
        {
            if (data == null || data.Length < 20)
            {
                return null;
            }

            ushort sourcePort = (ushort)((data[0] << 8) | data[1]);
            ushort destinationPort = (ushort)((data[2] << 8) | data[3]);
            // The data offset is the high nibble of byte 12, in 32-bit words: 0x50 gives 20 bytes,
            // and 0x80 gives 32 with options.
            int headersize = ((data[12] >> 4) & 0xF) * 4;
            if (headersize < 20 || headersize > data.Length)
            {
                return null;
            }

            byte[] payload = new byte[data.Length - headersize];
            Array.Copy(data, headersize, payload, 0, payload.Length);

            TcpPacket packet = new TcpPacket();
            packet.Payload = payload;
            packet.SourcePort = sourcePort;
            packet.DestinationPort = destinationPort;

            return packet;
        }
    }
}
