/*
 * Splits an Ethernet II frame into destination and source MAC addresses, the EtherType and the
 * remaining payload, copying each part into its own array.
 */
using System;

namespace LanteVio.Protocols.Ethernet
{
    public class EthernetPacket
    {
        public EthernetPacket()
        {
        }

        public byte[] SourcMac { get; set; }
        public byte[] DestinationMac { get; set; }
        public ushort Type { get; set; }
        public byte[] Payload { get; set; }

        public bool HasIP4Payload
        {
            get
            {
                return Type == 0x0800;
            }
        }

        public static EthernetPacket FromByte(byte[] data)
        {
            // Frames shorter than the 14-byte header yield null rather than an exception.
            if (data == null || data.Length < 14)
            {
                return null;
            }

            byte[] destinationMac = new byte[6];
            byte[] sourceMac = new byte[6];
            // EtherType is big-endian: bytes 0x08 0x00 give 0x0800, which HasIP4Payload tests for
            // IPv4.
            ushort type = (ushort)((data[12] << 8) | data[13]);
            // Everything after the header goes to Payload, including any frame padding. IP4Packet
            // trims that padding using the IP total length.
            byte[] payload = new byte[data.Length - 14];

            Array.Copy(data, 0, destinationMac, 0, destinationMac.Length);
            Array.Copy(data, 6, sourceMac, 0, sourceMac.Length);
            Array.Copy(data, 14, payload, 0, payload.Length);

            EthernetPacket packet = new EthernetPacket();
            packet.SourcMac = sourceMac;
            packet.DestinationMac = destinationMac;
            packet.Type = type;
            packet.Payload = payload;

            return packet;
        }
    }
}
