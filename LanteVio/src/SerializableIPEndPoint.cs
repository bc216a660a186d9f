/*
 * Stores an IPEndPoint as plain address bytes, address family and port so XmlSerializer can write
 * and read it, and converts back.
 */
using System;
using System.Net;
using System.Xml.Serialization;
using System.Net.Sockets;

namespace LanteVio
{
    public class SerializableIPEndPoint
    {
        public SerializableIPEndPoint()
        {
        }

        public byte[] AddressBytes { get; set; }

        public AddressFamily AddressFamily { get; set; }

        public int Port { get; set; }

        public static SerializableIPEndPoint FromIPEndPoint(IPEndPoint endPoint)
        {
            SerializableIPEndPoint ret = new SerializableIPEndPoint();
            ret.AddressFamily = endPoint.AddressFamily;
            ret.Port = endPoint.Port;
            // GetAddressBytes gives 4 bytes for IPv4 and 16 for IPv6; XmlSerializer writes the
            // array as base64.
            ret.AddressBytes = endPoint.Address.GetAddressBytes();
            return ret;
        }

        public IPEndPoint ToIPEndPoint()
        {
            // IPv4 and IPv6 are rebuilt the same way from the bytes; any other family, including
            // the default value of an unset instance, throws InvalidProgramException.
            switch (AddressFamily)
            {
                case AddressFamily.InterNetwork:
                    return new IPEndPoint(new IPAddress(AddressBytes), Port);
                case AddressFamily.InterNetworkV6:
                    return new IPEndPoint(new IPAddress(AddressBytes), Port);
                default:
                    throw new InvalidProgramException();
            }
        }
    }
}
