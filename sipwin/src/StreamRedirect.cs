/*
 * Forwards every UDP datagram received on the given sockets to one endpoint, with one receive
 * thread per socket and one shared sending socket. Dispose stops the loops by closing the sockets,
 * so it also closes the clients that were passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace sipwin
{
    public class StreamRedirect : IDisposable
    {
        bool _ShouldStop;
        List<Thread> _Threads;
        List<UdpClient> _Sockets;
        UdpClient _Send;

        public StreamRedirect(IPEndPoint endPoint, params UdpClient[] localClient)
        {
            _ShouldStop = false;

            _Threads = new List<Thread>();
            _Sockets = new List<UdpClient>();

            _Send = new UdpClient();

            foreach (var item in localClient)
            {
                // Each thread captures its own client.
                UdpClient client = item;

                Thread thread = new Thread(obj =>
                {
                    IPEndPoint remote = null;

                    while (!_ShouldStop)
                        try
                        {
                            // Blocks until a datagram arrives; remote is filled with the sender's
                            // address, which is not used. Errors, including the one raised when
                            // Dispose closes the socket, are swallowed and the loop checks
                            // _ShouldStop again.
                            byte[] data = client.Receive(ref remote);
                            if (_Send != null) _Send.Send(data, data.Length, endPoint);
                        }
                        catch { }
                });
                thread.Name = "StreamRedirect";
                thread.Start();

                _Sockets.Add(client);
                _Threads.Add(thread);

            }
        }

        

        #region IDisposable Members

        public void Dispose()
        {
            _ShouldStop = true;


            // Closing the sockets unblocks the Receive calls, so the Join calls below can return.
            _Send.Close();

            foreach (var item in _Sockets)
            {
                item.Close();
            }

            foreach (var item in _Threads)
            {
                item.Join();
            }


        }

        #endregion
    }
}
