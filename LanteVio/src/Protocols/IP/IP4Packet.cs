/*
 * Parses an IPv4 header from a byte array into source and destination addresses, a protocol number
 * and the payload that follows the header. Malformed input gives null instead of an exception.
 */
using System;
using System.Net;

namespace LanteVio.Protocols.IP
{
    public class IP4Packet
    {
        public IP4Packet()
        {
        }

        public byte[] Payload { get; set; }
        public IPAddress Source { get; set; }
        public IPAddress Destination { get; set; }
        public byte Protocol { get; set; }

        public bool HasTcpPayload
        {
            get
            {
                return Protocol == 0x06;
            }
        }
        public bool HasUdpPayload
        {
            get
            {
                return Protocol == 0x11;
            }
        }

        public static IP4Packet FromByte(byte[] data)
        {
            if (data == null || data.Length < 20)
            {
                return null;
            }

            // The version sits in the high nibble of the first byte; anything but 4 is rejected.
            var version = (data[0] & 0xF0) >> 4;
            if (version != 4)
            {
                return null;
            }

            // Header length is given in 32-bit words in the low nibble: a first byte of 0x45 gives
            // 5 * 4 = 20 bytes.
            int headerLength = (data[0] & 0x0F) * 4;

            int totalLength = (data[2] << 8) | data[3];
            // Rejects a header shorter than the 20-byte minimum or longer than the available or
            // declared packet.
            if (headerLength < 20 || headerLength > Math.Min(data.Length, totalLength))
            {
                return null;
            }
            // The payload ends at whichever is smaller, the declared total length or the array.
            // For example, 60 bytes of data with total length 40 and a 20-byte header give a
            // 20-byte payload, dropping link padding.
            byte[] payload = new byte[Math.Min(data.Length, totalLength) - headerLength];

            Array.Copy(data, headerLength, payload, 0, payload.Length);

            byte protocol = data[9];

            IP4Packet packet = new IP4Packet();
            packet.Payload = payload;
            packet.Source = new IPAddress(new byte[] { data[12], data[13], data[14], data[15] });
            packet.Destination = new IPAddress(new byte[] { data[16], data[17], data[18], data[19] });
            packet.Protocol = protocol;

            return packet;
        }
    }
}
