/*
 * Relays SIP signaling between TCP clients and a single UDP SIP server. The constructor listens on
 * a local TCP port and, for every accepted client, creates a Connection that owns the TCP socket
 * and a fresh UDP socket on an ephemeral port. Each Connection runs two threads. One reads SIP
 * messages from TCP, rewrites Via, request line, From, To and Contact so the server sees a UDP
 * peer, and sends them by UDP. The other does the reverse for datagrams. Both threads share the
 * sockets and the KeepRunning flag, and either one ends the pair through CloseAll.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Threading;
using LanteVio.Protocols.SIP;

namespace LanteVio
{
    public class SIPTransportConverter
    {
        private TcpListener _Tcp;

        /// <summary>
        /// Both endpoints are turned into strings and parsed back by the other constructor, so
        /// their addresses must print as IP literals.
        /// </summary>
        public SIPTransportConverter(IPEndPoint remoteEndPoint, IPEndPoint localEndPoint)
            : this(remoteEndPoint.Address.ToString(), remoteEndPoint.Port, localEndPoint.Address.ToString(), localEndPoint.Port)
        {
        }

        /// <summary>
        /// Never returns: the accept loop runs forever on the calling thread. hostName and
        /// localHostName must be IP literals because IPAddress.Parse is applied to them.
        /// localHostName is the address written into rewritten messages as ours.
        /// </summary>
        public SIPTransportConverter(string hostName, int port, string localHostName, int localTcpPort)
        {
            // Listens on every interface; only the port is taken from the caller.
            _Tcp = new TcpListener(new IPEndPoint(IPAddress.Any, localTcpPort));
            _Tcp.Start();
            while (true)
            {
                TcpClient tcp = _Tcp.AcceptTcpClient();
                // No reference is kept. The Connection constructor starts its threads, which keep
                // the object alive and serve the client on their own.
                Connection connection = new Connection(tcp, new UdpClient(), new IPEndPoint(IPAddress.Parse(hostName), port), localHostName, hostName);
            }
        }

        /// <summary>
        /// Holds one client's bridge. Four endpoints drive all rewriting. LocalTcpEndPoint is our
        /// TCP side as the client sees it, and RemoteTcpEndPoint is the client. LocalUdpEndPoint is
        /// our UDP side as the server sees it, and RemoteUdpEndPoint is the server.
        /// </summary>
        private class Connection : IDisposable
        {
            public Connection(TcpClient tcp, UdpClient udp, IPEndPoint endPoint, string localHostName, string remoteHostName)
            {
                EndPoint = endPoint;
                Tcp = tcp;
                Udp = udp;
                // Port 0 lets the system pick a free port. The bind must come before LocalEndPoint
                // is read below.
                Udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
                KeepRunning = true;
                LocalHostName = localHostName;
                RemoteHostName = remoteHostName;
                // The listener is bound to any address, so the advertised host comes from
                // localHostName and only the port comes from the socket.
                LocalTcpEndPoint = new IPEndPoint(IPAddress.Parse(localHostName), ((IPEndPoint)Tcp.Client.LocalEndPoint).Port);
                RemoteTcpEndPoint = (IPEndPoint)Tcp.Client.RemoteEndPoint;
                LocalUdpEndPoint = new IPEndPoint(IPAddress.Parse(localHostName), ((IPEndPoint)Udp.Client.LocalEndPoint).Port);
                RemoteUdpEndPoint = endPoint;

                // The threads start last because they read every field set above.
                TcpRecieveThread = new Thread(TcpRecieveThreadProc);
                TcpRecieveThread.Start();

                UdpRecieveThread = new Thread(UdpRecieveThreadProc);
                UdpRecieveThread.Start();
            }

            /// <summary>
            /// Target of every datagram sent to the server; it is the same endpoint as
            /// RemoteUdpEndPoint.
            /// </summary>
            public IPEndPoint EndPoint { get; set; }
            public string Via { get; set; }
            public TcpClient Tcp { get; set; }
            public UdpClient Udp { get; set; }
            public Thread TcpRecieveThread { get; set; }
            public Thread UdpRecieveThread { get; set; }
            /// <summary>
            /// Both threads poll this at the top of each loop, and CloseAll clears it.
            /// </summary>
            public bool KeepRunning { get; set; }
            public string LocalHostName { get; set; }
            public string RemoteHostName { get; set; }
            /// <summary>
            /// Last Contact forwarded from the client, already rewritten into its UDP form.
            /// </summary>
            public string IncommingTcpContact { get; set; }
            public IPEndPoint LocalTcpEndPoint { get; set; }
            public IPEndPoint RemoteTcpEndPoint { get; set; }
            public IPEndPoint LocalUdpEndPoint { get; set; }
            public IPEndPoint RemoteUdpEndPoint { get; set; }

            /// <summary>
            /// Used on the UDP-to-TCP path. Our UDP endpoint becomes the client's TCP endpoint, the
            /// server's endpoint becomes our TCP endpoint, and the transport parameter becomes TCP.
            /// With appendTransport set and no transport= anywhere in the text, ";transport=TCP" is
            /// appended to the end of the whole string. Only the all-lowercase and all-uppercase
            /// spellings are replaced.
            /// </summary>
            private string ReplaceUdp(string input, bool appendTransport)
            {
                if (input == null)
                {
                    return null;
                }

                input = ReplaceAddress(input, LocalUdpEndPoint, RemoteTcpEndPoint);
                input = ReplaceAddress(input, RemoteUdpEndPoint, LocalTcpEndPoint);

                if (appendTransport && input.Contains("transport=") == false)
                {
                    return input + ";transport=TCP";
                }

                return input.Replace("transport=udp", "transport=tcp").Replace("transport=UDP", "transport=TCP");
            }

            /// <summary>
            /// Mirror of ReplaceUdp for the TCP-to-UDP path. The client's TCP endpoint becomes our
            /// UDP endpoint, our TCP endpoint becomes the server's, and transport becomes UDP.
            /// </summary>
            private string ReplaceTcp(string input, bool appendTransport)
            {
                if (input == null)
                {
                    return null;
                }

                input = ReplaceAddress(input, RemoteTcpEndPoint, LocalUdpEndPoint);
                input = ReplaceAddress(input, LocalTcpEndPoint, RemoteUdpEndPoint);

                if (appendTransport && input.Contains("transport=") == false)
                {
                    return input + ";transport=UDP";
                }

                return input.Replace("transport=tcp", "transport=udp").Replace("transport=TCP", "transport=UDP");
            }

            /// <summary>
            /// Null passes through, and text without a transport parameter comes back unchanged.
            /// </summary>
            private static string ChangeTransport(string input, bool toTcp)
            {
                if (input == null)
                {
                    return null;
                }

                if (toTcp)
                {
                    return input.Replace("transport=udp", "transport=tcp").Replace("transport=UDP", "transport=TCP");
                }

                return input.Replace("transport=tcp", "transport=udp").Replace("transport=TCP", "transport=UDP");
            }

            /// <summary>
            /// Returns the text before the first colon, or the whole string when there is none.
            /// </summary>
            private static string GetHost(string address)
            {
                int index = address.IndexOf(":");
                if (index < 0)
                {
                    return address;
                }
                return address.Substring(0, index);
            }


            /// <summary>
            /// Points the Contact at the given endpoint whatever it held before, and marks the port
            /// as present.
            /// </summary>
            private static void SetContactAddress(SIPMessage message, IPEndPoint address, bool toTcp)
            {
                if (message.Contact != null)
                {
                    SIPAddress addr = SIPAddress.ParseSingle(message.Contact);
                    if (addr != null)
                    {
                        addr.HostName = address.Address.ToString();
                        addr.HostPort = address.Port;
                        addr.HostPortSpecified = true;
                        addr.HostAppendix = ChangeTransport(addr.HostAppendix, toTcp);
                        message.Contact = addr.ToString();
                    }
                }
            }

            /// <summary>
            /// Rewrites the Contact host and port by mapping old endpoints to new ones. An exact
            /// host-and-port match is tried for oldRemote, then oldLocal. If both fail, a host-only
            /// match is tried with oldRemote preferred, and the ignored port is logged. An
            /// unmatched Contact keeps its host and port and is logged as INVALID, but still gets
            /// an explicit port and the transport change. On the TCP side, a Contact naming the
            /// client's own TCP endpoint becomes our UDP endpoint, so the server sends new requests
            /// to us.
            /// </summary>
            private static void ChangeContactAddress(SIPMessage message, IPEndPoint oldRemote, IPEndPoint oldLocal, IPEndPoint newRemote, IPEndPoint newLocal, bool toTcp)
            {
                if (message.Contact != null)
                {
                    SIPAddress addr = SIPAddress.ParseSingle(message.Contact);
                    if (addr != null)
                    {
                        bool found = false;
                        if (addr.HostName == oldRemote.Address.ToString() && addr.HostPort == oldRemote.Port)
                        {
                            addr.HostName = newRemote.Address.ToString();
                            addr.HostPort = newRemote.Port;
                            found = true;
                        }
                        if (addr.HostName == oldLocal.Address.ToString() && addr.HostPort == oldLocal.Port)
                        {
                            addr.HostName = newLocal.Address.ToString();
                            addr.HostPort = newLocal.Port;
                            found = true;
                        }
                        if (found == false) //try without port
                        {
                            if (addr.HostName == oldRemote.Address.ToString())
                            {
                                Console.WriteLine("IGNORING PORT: {0} {1}", addr.HostName, addr.HostPort);
                                addr.HostName = newRemote.Address.ToString();
                                addr.HostPort = newRemote.Port;
                                found = true;
                            }
                            if (found == false && addr.HostName == oldLocal.Address.ToString())
                            {
                                Console.WriteLine("IGNORING PORT: {0} {1}", addr.HostName, addr.HostPort);
                                addr.HostName = newLocal.Address.ToString();
                                addr.HostPort = newLocal.Port;
                                found = true;
                            }
                        }
                        if (found == false)
                        {
                            Console.WriteLine("INVALID: {0} {1}", addr.HostName, addr.HostPort);
                        }
                        addr.HostPortSpecified = true;
                        addr.HostAppendix = ChangeTransport(addr.HostAppendix, toTcp);
                        addr.Appendix = ChangeTransport(addr.Appendix, toTcp);
                        // A transport parameter is added only when neither part carries one: an
                        // empty HostAppendix becomes "transport=UDP", while "lr" becomes
                        // "lr;transport=UDP".
                        if (addr.HostAppendix.Contains("transport=") == false && addr.Appendix?.Contains("transport=") != true)
                        {
                            if (string.IsNullOrEmpty(addr.HostAppendix) == false)
                            {
                                addr.HostAppendix += ";";
                            }
                            addr.HostAppendix = addr.HostAppendix + "transport=" + (toTcp ? "TCP" : "UDP");
                        }
                        message.Contact = addr.ToString();
                    }
                }
            }

            /// <summary>
            /// Splits the text at single spaces and rewrites only tokens starting with "sip:" or
            /// "&lt;sip:", then rejoins them with single spaces. A separator is added only once the
            /// result is non-empty, so empty tokens from leading spaces do not put spaces back.
            /// </summary>
            private string ReplaceAddress(string message, IPEndPoint oldAddress, IPEndPoint newAddress)
            {
                string result = "";
                string[] parts = message.Split(new string[] { " " }, StringSplitOptions.None);
                for (int i = 0; i < parts.Length; ++i)
                {
                    if (result != "")
                    {
                        result += " ";
                    }
                    string part = parts[i];
                    if (part.StartsWith("<sip:") || part.StartsWith("sip:"))
                    {
                        SIPAddress addr = SIPAddress.ParseSingle(part);
                        if (addr == null)
                        {
                            Console.WriteLine(part);
                        }
                        // A host name is no endpoint of ours and passes through as it is.
                        IPAddress host;
                        if (IPAddress.TryParse(addr.HostName, out host) && host.Equals(oldAddress.Address))
                        {
                            // A URI takes the rewrite below when its port equals the old port or
                            // when it gives no port at all.
                            if (addr.HostPortSpecified && addr.HostPort == oldAddress.Port || addr.HostPortSpecified == false)
                            {
                                if (addr.HostPortSpecified)
                                {
                                    addr.HostName = newAddress.Address.ToString();
                                    addr.HostPort = newAddress.Port;
                                    result += addr.ToString();
                                    continue;
                                }
                                if (addr.HostPortSpecified == false)
                                {
                                    addr.HostName = newAddress.Address.ToString();
                                    // A URI without a port implies 5060. The new port is therefore
                                    // written only when the old endpoint uses 5060 and the new one
                                    // does not; otherwise only the host changes.
                                    if (oldAddress.Port == 5060 && newAddress.Port != 5060)
                                    {
                                        addr.HostPort = newAddress.Port;
                                        addr.HostPortSpecified = true;
                                    }
                                    result += addr.ToString();
                                    continue;
                                }
                            }
                            if (addr.HostPortSpecified && addr.HostPort == 5060)
                            {
                                addr.HostName = newAddress.Address.ToString();
                                addr.HostPort = newAddress.Port;
                                result += addr.ToString();
                                continue;
                            }
                        }
                    }
                    result += part;
                }
                return result;
            }

            private void TcpRecieveThreadProc(object state)
            {
                // UTF-8 reader over the client's stream; each call to SIPMessage.ReadNext takes
                // one message from it.
                StreamReader reader = new StreamReader(Tcp.GetStream(), Encoding.UTF8);
                while (KeepRunning)
                {
                    try
                    {
                        SIPMessage message = SIPMessage.ReadNext(reader);
                        if (message == null)
                        {
                            // A null message ends the whole connection, closing both sockets.
                            CloseAll();
                            break;
                        }
                        if (message.IsContinuation)
                        {
                            // Messages flagged as continuations are not forwarded.
                            continue;
                        }
                        // Stored before any rewriting, so it holds the client's original Via.
                        Via = message.Via;

                        // Only a response starts with the SIP version; any method, listed or not,
                        // means a request.
                        bool isRequest = !message.CommandRaw.StartsWith("SIP");

                        if (message.Via != null)
                        {
                            int viaParamIndex = message.Via.IndexOf(";");
                            if (viaParamIndex != -1)
                            {
                                // The Via host is replaced and the text after the first ';'
                                // (branch, rport and so on) is kept; a Via without parameters
                                // keeps its original host and transport. A request's Via names
                                // our UDP port, where the server's responses must come back.
                                if (isRequest)
                                {
                                    message.Via = "SIP/2.0/UDP " + LocalHostName + ":" + LocalUdpEndPoint.Port + message.Via.Substring(viaParamIndex);
                                }
                                else
                                {
                                    message.Via = "SIP/2.0/UDP " + RemoteHostName + message.Via.Substring(viaParamIndex);
                                }
                            }
                            if (isRequest)
                            {
                                // Plain text replacement: with our TCP port 5061 and UDP port
                                // 40000, "rport=5061" becomes "rport=40000", and other rport
                                // values are untouched. This also runs for a Via without
                                // parameters.
                                message.Via = message.Via.Replace("rport=" + LocalTcpEndPoint.Port, "rport=" + LocalUdpEndPoint.Port);
                            }
                            else
                            {
                                // For a response, an rport naming our TCP port is changed to the
                                // server's UDP port.
                                message.Via = message.Via.Replace("rport=" + LocalTcpEndPoint.Port, "rport=" + RemoteUdpEndPoint.Port);
                            }
                        }
                        //replace local address with remote address
                        //replace remote address with local address
                        //replace local tcp port with local udp port
                        //replace remote tcp port with remote udp port

                        message.CommandRaw = ReplaceTcp(message.CommandRaw, false);
                        // From and To get a transport parameter when they have none. The request
                        // line above only has an existing one changed.
                        message.From = ReplaceTcp(message.From, true);
                        message.To = ReplaceTcp(message.To, true);
                        // The client's TCP endpoint becomes our UDP endpoint and our TCP endpoint
                        // becomes the server's, with transport UDP.
                        ChangeContactAddress(message, RemoteTcpEndPoint, LocalTcpEndPoint, LocalUdpEndPoint, RemoteUdpEndPoint, false);
                        if (message.Contact != null)
                        {
                            IncommingTcpContact = message.Contact;
                        }
                        Byte[] data = message.ToData();
                        // Sent to the server endpoint fixed at construction.
                        Udp.Send(data, data.Length, EndPoint);
                    }
                    catch (Exception ex) when (ex is SocketException || ex is IOException)
                    {
                        // Socket and I/O failures end the connection and this thread.
                        CloseAll();
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged and the loop moves on to the next message,
                        // keeping the connection open.
                        Console.WriteLine("tcp exception " + ex.Message + " " + ex.StackTrace);
                    }
                }
            }

            /// <summary>
            /// Reverse direction: datagrams from the UDP socket are parsed, rewritten into TCP form
            /// and written to the client's stream.
            /// </summary>
            private void UdpRecieveThreadProc(object state)
            {
                Stream outS = Tcp.GetStream();
                while (KeepRunning)
                {
                    try
                    {
                        // Receive fills in the sender, which is not checked afterwards, so any
                        // datagram reaching this UDP port is relayed to this client.
                        IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);

                        Byte[] buffer = Udp.Receive(ref remote);
                        if (buffer == null)
                        {
                            CloseAll();
                            break;
                        }
                        SIPMessage message = SIPMessage.FromData(buffer);
                        if (message == null)
                        {
                            CloseAll();
                            break;
                        }

                        // Only a response starts with the SIP version; anything else is a request.
                        bool isRequest = !message.CommandRaw.StartsWith("SIP");
                        if (message.Via != null)
                        {
                            int viaParamIndex = message.Via.IndexOf(";");
                            if (viaParamIndex != -1)
                            {
                                if (isRequest)
                                {
                                    // A server request's Via names our host with no port and TCP
                                    // transport. A response's Via names the client's address.
                                    message.Via = "SIP/2.0/TCP " + LocalHostName + message.Via.Substring(viaParamIndex);
                                }
                                else
                                {
                                    message.Via = "SIP/2.0/TCP " + RemoteTcpEndPoint.Address.ToString() + message.Via.Substring(viaParamIndex);
                                }
                            }
                            if (isRequest)
                            {
                                // Mirrors the TCP side: an rport naming our UDP port becomes our
                                // TCP port for requests and the client's TCP port for responses.
                                message.Via = message.Via.Replace("rport=" + LocalUdpEndPoint.Port, "rport=" + LocalTcpEndPoint.Port);
                            }
                            else
                            {
                                message.Via = message.Via.Replace("rport=" + LocalUdpEndPoint.Port, "rport=" + RemoteTcpEndPoint.Port);
                            }
                        }

                        message.CommandRaw = ReplaceUdp(message.CommandRaw, false);
                        message.From = ReplaceUdp(message.From, true);
                        message.To = ReplaceUdp(message.To, true);
                        // The server's UDP endpoint becomes our TCP endpoint and our UDP endpoint
                        // becomes the client's, with transport TCP.
                        ChangeContactAddress(message, RemoteUdpEndPoint, LocalUdpEndPoint, LocalTcpEndPoint, RemoteTcpEndPoint, true);
                        buffer = message.ToData();
                        outS.Write(buffer, 0, buffer.Length);
                        // Flushed per message so each one reaches the client without waiting for
                        // more output.
                        outS.Flush();
                    }
                    catch (Exception ex) when (ex is SocketException || ex is IOException)
                    {
                        CloseAll();
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Non-socket failures are logged and the loop continues with the next
                        // datagram.
                        Console.WriteLine(ex.ToString() + "udp exception " + ex.Message + " " + ex.StackTrace);
                    }
                }
            }

            /// <summary>
            /// Called by either thread and by Dispose, possibly more than once. Each close swallows
            /// its own exception, so a repeat call does not throw. KeepRunning is cleared first, so
            /// the other thread's loop stops once its blocked read or receive returns or fails on
            /// the closed socket.
            /// </summary>
            private void CloseAll()
            {
                KeepRunning = false;
                try
                {
                    Tcp.Close();
                }
                catch { }
                try
                {
                    if (Udp != null)
                    {
                        Udp.Close();
                    }
                }
                catch { }
            }

            /// <summary>
            /// Closes both sockets the same way a thread does when it ends on error.
            /// </summary>
            public void Dispose()
            {
                CloseAll();
            }
        }
    }
}
