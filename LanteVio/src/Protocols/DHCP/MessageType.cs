/*
 * Decodes the one-byte DHCP message-type option: CheckArray(1) makes the base constructor throw on
 * any other length before data[0] is cast to Types, and values outside the list keep their number.
 */
using System;

namespace LanteVio.Protocols.DHCP
{
    /// <summary>
    /// DHCP Message Type Extension.
    /// </summary>
    [CheckArray(1)]
    public class MessageType:Option
    {
        public MessageType(byte[] data): base(data)
        {
            Type = (Types)data[0];
        }

        public enum Types
        {
            Discover = 1,
            Offer = 2,
            Request = 3,
            Decline = 4,
            Ack = 5,
            NAck = 6,
            Release = 7,
            Info = 8
        }

        public Types Type { get; set; }
    }
}
