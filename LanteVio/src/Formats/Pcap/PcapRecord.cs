/*
 * Holds one captured packet: its capture time, the packet's original length, and the bytes
 * actually captured, which can be fewer.
 */
using System;

namespace LanteVio.Formats.Pcap
{
    public class PcapRecord
    {
        /// <summary>
        /// Unix epoch in UTC. PcapWriter subtracts it to get record timestamps.
        /// </summary>
        public static DateTime UnixTime;

        public PcapRecord()
        {
        }

        static PcapRecord()
        {
            DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            UnixTime = baseTime.ToUniversalTime();
        }

        public DateTime TimeStamp { get; set; }
        public uint TotalLength { get; set; }
        public byte[] Data { get; set; }
    }
}
