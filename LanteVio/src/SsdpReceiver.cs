using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace LanteVio
{
    public class SsdpReceiver : IDisposable
    {
        public delegate void OnAddressDelegate(IPAddress address);
        public event OnAddressDelegate OnAdded;
        public event OnAddressDelegate OnRemoved;

        /// <summary>
        /// One minute without a matching message makes a device count as gone.
        /// </summary>
        private TimeSpan _MaxAdvertise = new TimeSpan(0, 1, 0);
        private string _UrnFilter;
        /// <summary>
        /// Guarded by locking the dictionary itself, because the receive thread and callers of
        /// Active both touch it.
        /// </summary>
        private Dictionary<IPAddress, DateTime> _Devices;
        private bool _ShouldStop;
        private Socket _Socket;
        private Thread _Thread;
        public SsdpReceiver(string urnFilter)
        {
            _Devices = new Dictionary<IPAddress, DateTime>();
            _UrnFilter = urnFilter;
            _ShouldStop = false;
            _Socket = MulticastReceiver.Create(new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900)).Client;
            // The receive timeout wakes the loop, so a device that falls silent is dropped even
            // when no other announcement arrives.
            _Socket.ReceiveTimeout = 1000;
            _Thread = new Thread(delegate()
            {
                EndPoint ep = new IPEndPoint(IPAddress.Any, 1900);
                byte[] buffer = new byte[1024];
                while (_ShouldStop == false)
                {
                    try
                    {
                        // Datagrams longer than the 1024-byte buffer are not read in full, so the
                        // filter only sees the first part.
                        int received = _Socket.ReceiveFrom(buffer, ref ep);
                        if (received <= 0)
                            break;
                        // The match is a plain substring test on the payload decoded as UTF-8.
                        if (ep is IPEndPoint && Encoding.UTF8.GetString(buffer, 0, received).Contains(_UrnFilter))
                        {
                            // Stale entries are pruned first, so a device that had expired is
                            // reported as removed and then added again.
                            DeleteOld();
                            AddDevice(((IPEndPoint)ep).Address); //overwrite
                        }
                    }
                    catch (SocketException ex) when (_ShouldStop == false && (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock))
                    {
                        // This branch is the receive timeout firing during a quiet period. It
                        // still prunes stale devices.
                        DeleteOld();
                    }
                    catch (Exception ex)
                    {
                        // After Dispose closes the socket, the resulting exception is ignored and
                        // the loop ends.
                        if (_ShouldStop == false)
                        {
                            Console.WriteLine(ex);
                            Thread.Sleep(1);
                        }
                    }
                }
            });
            _Thread.Name = "SsdpReceiver";
            _Thread.Start();
        }

        /// <summary>
        /// Returns the first address whose message contains urnFilter within timeout milliseconds,
        /// or null. Each call opens and closes its own socket.
        /// </summary>
        public static IPAddress ReceiveFirst(string urnFilter, int timeout)
        {
            DateTime start = DateTime.Now;
            using (Socket socket = MulticastReceiver.Create(new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900)).Client)
            {
                EndPoint endpoint = new IPEndPoint(IPAddress.Any, 1900);
                byte[] data = new byte[65536];
                while (true)
                {
                    
                    // The remaining time is recomputed on every pass, so non-matching messages use
                    // up the overall budget instead of restarting the wait.
                    int restTimeout = (int)(timeout - (DateTime.Now - start).TotalMilliseconds);
                    // This check has to come before setting ReceiveTimeout, because a timeout of 0
                    // on a socket means waiting forever.
                    if (restTimeout <= 0)
                    {
                        return null;
                    }
                    socket.ReceiveTimeout = restTimeout;
                    int received;
                    try
                    {
                        received = socket.ReceiveFrom(data, ref endpoint);
                    }
                    catch (TimeoutException)
                    {
                        return null;
                    }
                    catch (SocketException)
                    {
                        return null;
                    }
                    // Messages that do not match are skipped and the loop waits again.
                    if (endpoint is IPEndPoint && Encoding.UTF8.GetString(data, 0, received).Contains(urnFilter))
                    {
                        return ((IPEndPoint)endpoint).Address;
                    }
                }
            }
        }
        /// <summary>
        /// Returns a copy of the keys, so callers can enumerate it while the receive thread keeps
        /// changing the dictionary.
        /// </summary>
        public IEnumerable<IPAddress> Active
        {
            get
            {
                DeleteOld();
                lock (_Devices)
                {
                    return new List<IPAddress>(_Devices.Keys);
                }
            }
        }

        /// <summary>
        /// A known address only has its time refreshed. OnAdded fires only for new addresses, and
        /// outside the lock.
        /// </summary>
        private void AddDevice(IPAddress address)
        {
            bool isNew = false;
            lock (_Devices)
            {
                if (_Devices.ContainsKey(address) == false)
                {
                    isNew = true;
                    _Devices.Add(address, DateTime.Now);
                }
                else
                {
                    _Devices[address] = DateTime.Now;
                }
            }
            if (isNew == true && OnAdded != null)
                OnAdded(address);
        }
        /// <summary>
        /// The stale addresses are collected first and removed afterwards, because a dictionary
        /// cannot be changed while it is being enumerated.
        /// </summary>
        private void DeleteOld()
        {
            List<IPAddress> removed = new List<IPAddress>();
            lock (_Devices)
            {
                foreach (KeyValuePair<IPAddress, DateTime> kvp in _Devices)
                {
                    if (DateTime.Now - kvp.Value > _MaxAdvertise) //to old?
                    {
                        removed.Add(kvp.Key);
                    }
                }
                foreach (IPAddress address in removed)
                {
                    _Devices.Remove(address);
                }
            }
            // Events are raised after the lock is released, so handlers can call Active without
            // blocking.
            if (OnRemoved != null)
                foreach (IPAddress address in removed)
                    OnRemoved(address);
        }

        /// <summary>
        /// Closing the socket wakes a blocked ReceiveFrom so that Join can return.
        /// </summary>
        public void Dispose()
        {
            _ShouldStop = true;
            _Socket.Close();
            _Thread.Join();
        }
    }
}
