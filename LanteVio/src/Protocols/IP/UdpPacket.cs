/*
 * Parses a UDP datagram into its ports and payload by stripping the fixed 8-byte header.
 */
using System;

namespace LanteVio.Protocols.IP
{
    public class UdpPacket : TransferPacket
    {
        public UdpPacket()
        {
        }

        public byte[] Payload { get; set; }
        public UInt16 SourcePort { get; set; }
        public UInt16 DestinationPort { get; set; }

        public static UdpPacket FromByte(byte[] data)
        {
            if (data == null || data.Length < 8)
            {
                return null;
            }

            ushort sourcePort = (ushort)((data[0] << 8) | data[1]);
            ushort destinationPort = (ushort)((data[2] << 8) | data[3]);
            ushort length = (ushort)((data[4] << 8) | data[5]);
            // The header's length field must equal the array length exactly. A mismatch throws
            // ArgumentException instead of returning null, so callers passing arrays with trailing
            // bytes must catch it.
            if (length != data.Length)
            {
                throw new ArgumentException();
            }
            byte[] payload = new byte[data.Length - 8];
            Array.Copy(data, 8, payload, 0, payload.Length);

            UdpPacket packet = new UdpPacket();
            packet.Payload = payload;
            packet.SourcePort = sourcePort;
            packet.DestinationPort = destinationPort;

            return packet;
        }
    }
}
