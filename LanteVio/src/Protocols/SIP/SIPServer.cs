/*
 * Runs a blocking UDP loop that turns each received datagram into a SIPMessage and passes it to
 * SIPHandler together with the sender and local endpoints. Datagrams that do not parse as SIP go
 * to the optional OnInvalidPacket callback, and any bytes it returns are sent back to the sender.
 * The handler sends its replies through Send on the same socket.
 */
using System;
using System.Net.Sockets;
using System.Net;

namespace LanteVio.Protocols.SIP
{
    public class SIPServer
    {
        /// <summary>
        /// Receives the raw bytes of a datagram that was not SIP and returns reply bytes, or null
        /// to send nothing.
        /// </summary>
        public delegate byte[] OnInvalidPacketDelegate(byte[] data);

        private UdpClient _Udp;
        private SIPHandler _Handler;
        private IPEndPoint _LocalEndPoint;

        public SIPServer(IPEndPoint endPoint)
        {
            _LocalEndPoint = endPoint;
            _Udp = new UdpClient(endPoint);
            // The handler is built after the socket is bound, and it is given this server so it
            // can reply through Send.
            _Handler = new SIPHandler(this);
        }

        public SIPHandler Handler
        {
            get { return _Handler; }
        }

        public OnInvalidPacketDelegate OnInvalidPacket { get; set; }

        /// <summary>
        /// Never returns; call it on a dedicated thread.
        /// </summary>
        public void Start()
        {
            IPEndPoint remoteEndPoint = null;
            while (true)
            {
                // A failed receive or message is reported and the loop goes on with the next one.
                try
                {
                    // Receive blocks until a datagram arrives and overwrites remoteEndPoint with
                    // its sender.
                    byte[] buffer = _Udp.Receive(ref remoteEndPoint);

                    SIPMessage message = SIPMessage.FromData(buffer);
                    if (message != null)
                    {
                        _Handler.OnMessage(remoteEndPoint, _LocalEndPoint, message);
                    }
                    else if (OnInvalidPacket != null)
                    {
                        byte[] response = OnInvalidPacket(buffer);
                        if (response != null)
                        {
                            _Udp.Send(response, response.Length, remoteEndPoint);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        public void Send(IPEndPoint endPoint, SIPMessage message)
        {
            byte[] data = message.ToData();
            _Udp.Send(data, data.Length, endPoint);
        }
    }

}
