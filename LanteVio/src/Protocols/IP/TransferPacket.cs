/*
 * Abstract base for transport-layer packets, holding a payload and source and destination ports.
 */
using System;

namespace LanteVio.Protocols.IP
{
    public abstract class TransferPacket
    {
        protected TransferPacket()
        {
        }

        public byte[] Payload { get; set; }
        public UInt16 SourcePort { get; set; }
        public UInt16 DestinationPort { get; set; }
    }
}
