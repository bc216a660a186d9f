/*
 * Drives the SIP, SDP and discovery code in two layers: pure parse-and-write checks, then socket
 * tests over loopback in which the test plays the peer by hand. SipNet builds CRLF-framed SIP
 * text, sends it as one UTF-8 datagram and parses the reply with SIPMessage.FromData. Most sockets
 * bind port 0 so the system picks a free port. The network tests share a collection with parallel
 * runs turned off, because one changes the current directory and others bind fixed ports such as
 * 1900. Each socket test reads replies one at a time from a single socket, so the order of its
 * asserts follows the order in which the code under test answers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LanteVio;
using LanteVio.Protocols.SDP;
using LanteVio.Protocols.SIP;
using Xunit;

namespace Tests
{
    // Tests changing the current directory or PATH or binding fixed ports run alone.
    [CollectionDefinition("SipSerial", DisableParallelization = true)]
    public class SipSerialCollection { }

    /// <summary>
    /// Shared helpers for building, sending and receiving SIP text over loopback UDP.
    /// </summary>
    static class SipNet
    {
        /// <summary>
        /// Audio is on 7078 with payload types 0 and 101, and video is on 9078 with type 96.
        /// Several asserts compare this text byte for byte after a round trip. Its Length is used
        /// as a Content-Length, which is a correct byte count only because the text is pure ASCII.
        /// </summary>
        public const string GatewaySdp = "v=0\r\no=gateway 1234 5678 IN IP4 127.0.0.1\r\ns=Talk\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\n" +
            "m=audio 7078 RTP/AVP 0 101\r\na=rtpmap:0 PCMU/8000\r\na=rtpmap:101 telephone-event/8000\r\na=fmtp:101 0-11\r\n" +
            "m=video 9078 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\na=fmtp:96 packetization-mode=1\r\n";

        public static UdpClient Udp()
        {
            // Port 0 lets the system choose the port; Port reads the chosen one back.
            var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // With the 5 s limit, a reply that never comes makes Receive throw a SocketException
            // instead of hanging the test.
            u.Client.ReceiveTimeout = 5000;
            return u;
        }

        public static int Port(UdpClient u) => ((IPEndPoint)u.Client.LocalEndPoint).Port;

        /// <summary>
        /// Binds a throwaway socket to port 0 to learn a free port, then closes it. The caller
        /// binds that port again afterwards, so the port is only likely to be free, not reserved.
        /// </summary>
        public static int FreePort(bool tcp)
        {
            using (var s = new Socket(AddressFamily.InterNetwork, tcp ? SocketType.Stream : SocketType.Dgram, tcp ? ProtocolType.Tcp : ProtocolType.Udp))
            {
                s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)s.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// Each header ends in CRLF and a blank line closes the header. For example, Text("A", "B:
        /// 1") yields "A\r\nB: 1\r\n\r\n". Any body is appended by the caller.
        /// </summary>
        public static string Text(string first, params string[] headers) => first + "\r\n" + string.Concat(headers.Select(h => h + "\r\n")) + "\r\n";

        public static void Send(UdpClient u, int port, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            // One call sends one datagram, so a whole SIP message must fit in it.
            u.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
        }

        public static SIPMessage Recv(UdpClient u)
        {
            // The sender's address is filled in by Receive and then ignored. Callers that must
            // reply use their own endpoint variable.
            var ep = new IPEndPoint(IPAddress.Any, 0);
            return SIPMessage.FromData(u.Receive(ref ep));
        }
    }

    /// <summary>
    /// Socket-free tests of message, address, digest and SDP handling.
    /// </summary>
    public class SipMessageTests
    {
        [Fact]
        public void MessagesParseWriteAndAnswer()
        {
            // Content-Length is taken from GatewaySdp.Length, so the declared length matches the
            // body exactly.
            string invite = SipNet.Text("INVITE sip:bob@127.0.0.1:5062 SIP/2.0", "Via: SIP/2.0/UDP 127.0.0.1:5061;rport;branch=z9hG4bK1",
                "From: <sip:door@127.0.0.1>;tag=11", "To: <sip:bob@127.0.0.1>", "Call-ID: 77", "CSeq: 1 INVITE",
                "Contact: <sip:door@127.0.0.1:5061>", "Content-Length: " + SipNet.GatewaySdp.Length, "Content-Type: application/sdp") + SipNet.GatewaySdp;
            SIPMessage m = SIPMessage.FromData(Encoding.UTF8.GetBytes(invite));
            Assert.Equal(SIPMessage.SIPCommand.Invite, m.Command);
            Assert.Equal("sip:bob@127.0.0.1:5062", m.Uri);
            Assert.Equal(SipNet.GatewaySdp, m.Body);
            // Writing the parsed message back must reproduce the input exactly, so header order
            // and spelling are kept.
            Assert.Equal(invite, Encoding.UTF8.GetString(m.ToData()));

            SIPMessage ringing = SIPMessage.RingingResponseTo(m);
            Assert.Equal("SIP/2.0 180 Ringing", ringing.CommandRaw);
            // Only the Via changes: the bare rport parameter of the request comes back as
            // rport=5060, with host, port and branch left as they were.
            Assert.Equal("SIP/2.0/UDP 127.0.0.1:5061;rport=5060;branch=z9hG4bK1", ringing.Via);
            Assert.Equal(new[] { "77", "1 INVITE", "<sip:bob@127.0.0.1>" }, new[] { ringing.CallID, ringing.CSeq, ringing.To });

            // Two messages back to back on a stream, the first with a body.
            SIPMessage ok = SIPMessage.OkResponseTo(m);
            // The 200 OK gets the same SDP as a body, and the INFO gets a DTMF body. Their bytes
            // are joined into one stream below.
            ok.SetSDPBody(SDPPacket.Parse(SipNet.GatewaySdp));
            SIPMessage info = new SIPMessage();
            info.SetCommand(SIPMessage.SIPCommand.Info, "sip:door@127.0.0.1");
            info.SetDTMFBody('#');
            // Both messages sit in one stream, so ReadNext must stop after the first body by its
            // Content-Length rather than at the end of the stream.
            var reader = new StreamReader(new MemoryStream(ok.ToData().Concat(info.ToData()).ToArray()), Encoding.UTF8);
            SIPMessage first = SIPMessage.ReadNext(reader), second = SIPMessage.ReadNext(reader);
            Assert.Equal(new object[] { SIPMessage.SIPStatus.Ok, "application/sdp", SipNet.GatewaySdp }, new object[] { first.Status, first.ContentType, first.Body });
            Assert.Equal(new object[] { SIPMessage.SIPCommand.Info, "application/dtmf-relay", "Signal=#\r\nDuration=250\r\n" }, new object[] { second.Command, second.ContentType, second.Body });
            // Once both messages are read, the exhausted stream yields null rather than an
            // exception.
            Assert.Null(SIPMessage.ReadNext(reader));

            // Through a proxy: two Via lines, a colon in a value, an unlisted method, a UTF-8 body.
            string update = SipNet.Text("UPDATE sip:bob@127.0.0.1 SIP/2.0", "Via: SIP/2.0/UDP 10.0.0.9;branch=z9hG4bK2", "Via: SIP/2.0/UDP 127.0.0.1:5061;branch=z9hG4bK1",
                "Subject: Tür: offen", "Content-Length: 10") + "Tür offen";
            // Content-Length 10 counts bytes: "Tür offen" is 9 characters, but ü takes two UTF-8
            // bytes.
            SIPMessage u = SIPMessage.FromData(Encoding.UTF8.GetBytes(update));
            // UPDATE is not a known command, so it maps to Invalid. Subject keeps everything after
            // the first colon, including the second colon.
            Assert.Equal(new object[] { SIPMessage.SIPCommand.Invalid, "Tür: offen", "Tür offen" }, new object[] { u.Command, u.Subject, u.Body });
            // The two Via lines are merged into one comma-separated value, in the order they
            // arrived.
            Assert.Equal("SIP/2.0/UDP 10.0.0.9;branch=z9hG4bK2, SIP/2.0/UDP 127.0.0.1:5061;branch=z9hG4bK1", SIPMessage.OkResponseTo(u).Via);
            Assert.Contains("Content-Length: 10\r\n", Encoding.UTF8.GetString(u.ToData()));
            // Two copies are read back to back. A reader works in characters, so the 10-byte
            // length must become 9 characters. Taking 10 characters would swallow the first letter
            // of the second message.
            reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(update + update)), Encoding.UTF8);
            Assert.Equal(new[] { "Tür offen", "Tür offen" }, new[] { SIPMessage.ReadNext(reader).Body, SIPMessage.ReadNext(reader).Body });

            var gen = new SIPGenerator();
            // Branches are the z9hG4bK prefix plus 9 digits, and tags and Call-IDs are 10 digits.
            // Two Call-IDs in a row must differ.
            Assert.Matches("^z9hG4bK[0-9]{9}$", gen.CreateBranch());
            Assert.Matches("^[0-9]{10}$", gen.CreateTag());
            Assert.Matches("^[0-9]{10}$", gen.CreateCallID());
            Assert.NotEqual(gen.CreateCallID(), gen.CreateCallID());
        }

        /// <summary>
        /// A header with no blank line after it is treated as incomplete and gives null. A full
        /// header whose body is shorter than its Content-Length (2 of 4 bytes) throws instead.
        /// </summary>
        [Theory]
        [InlineData("no end of header\r\n", false)]
        [InlineData("OPTIONS sip:a@b SIP/2.0\r\nContent-Length: 4\r\n\r\nab", true)]
        public void FromDataRejectsIncompleteOrMalformed(string text, bool throws)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            if (throws)
                Assert.ThrowsAny<Exception>(() => SIPMessage.FromData(data));
            else
                Assert.Null(SIPMessage.FromData(data));
        }

        /// <summary>
        /// Case one keeps brackets, parameters and tag when written back, and has its port given.
        /// Case two has no user, so UserName is null and the port falls back to 5060. Case three
        /// drops brackets that enclose no parameters.
        /// </summary>
        [Theory]
        [InlineData("<sip:bob@10.0.0.5:5070;transport=tcp>;tag=9", "bob", "10.0.0.5", 5070, true, "<sip:bob@10.0.0.5:5070;transport=tcp>;tag=9")]
        [InlineData("sip:10.0.0.5", null, "10.0.0.5", 5060, false, "sip:10.0.0.5")]
        [InlineData("<sip:bob@gw>", "bob", "gw", 5060, false, "sip:bob@gw")]
        public void AddressParseAndFormat(string text, string user, string host, int port, bool portGiven, string written)
        {
            SIPAddress a = SIPAddress.ParseSingle(text);
            Assert.Equal(new object[] { user, host, port, portGiven, written }, new object[] { a.UserName, a.HostName, a.HostPort, a.HostPortSpecified, a.ToString() });
        }

        [Fact]
        public void DigestForKnownChallenge()
        {
            // The RFC 2069 example challenge and its response value.
            SIPAuthenticate challenge = SIPAuthenticate.Parse("Digest realm=\"testrealm@host.com\", nonce=\"dcd98b7102dd2f0e8b11d0f600bfb0c093\"");
            // Authentificate builds the digest response from user, password, URI and method.
            // Parsing its written form and writing it again must give the same text.
            SIPAuthenticate answer = challenge.Authentificate("Mufasa", "CircleOfLife", "/dir/index.html", "GET");
            Assert.Equal("1949323746fe6a43ef61f9606e7febea", answer.Response);
            Assert.Equal(answer.ToString(), SIPAuthenticate.Parse(answer.ToString()).ToString());
            // The quoted realm contains a comma and the nonce ends in '=', so the parser must
            // split only outside quotes. The unquoted algorithm token is also accepted.
            SIPAuthenticate padded = SIPAuthenticate.Parse("Digest realm=\"Door, Hall 1\", nonce=\"MTIzNDU2Nzg5MA==\", algorithm=MD5");
            Assert.Equal(new[] { "Door, Hall 1", "MTIzNDU2Nzg5MA==" }, new[] { padded.Realm, padded.Nonce });
        }

        [Fact]
        public void SdpRoundTrip()
        {
            SDPPacket sdp = SDPPacket.Parse(SipNet.GatewaySdp);
            var audio = sdp.MediaAttributes[0];
            // Audio holds three attribute lines: two rtpmap and one fmtp.
            Assert.Equal(new object[] { 2, SDPPacket.MediaAttribute.Media.Audio, 7078, 3 }, new object[] { sdp.MediaAttributes.Count, audio.MediaType, audio.Port, audio.Attributes.Count });
            Assert.Equal(new[] { 0, 101 }, audio.CodecTypes);
            // Attributes are stored without their "a=" prefix.
            Assert.Equal("fmtp:96 packetization-mode=1", sdp.MediaAttributes[1].Attributes[1]);
            Assert.Equal(SipNet.GatewaySdp, sdp.ToString());
            // Input with bare LF line ends is written back with CRLF.
            Assert.Equal(SipNet.GatewaySdp, SDPPacket.Parse(SipNet.GatewaySdp.Replace("\r\n", "\n")).ToString());
            // A non-numeric media port raises ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => SDPPacket.Parse("v=0\r\nm=audio x RTP/AVP 0\r\n"));
        }
    }

    /// <summary>
    /// This class is in the serial collection because it changes the current directory and binds
    /// port 1900.
    /// </summary>
    [Collection("SipSerial")]
    public class SipNetworkTests
    {
        [Fact]
        public void RegistrarAnswersAndCallsRegisteredPhone()
        {
            // The registrar writes sessions.xml to the current directory, so the test moves into a
            // fresh temporary directory and checks for the file there.
            string oldDir = Directory.GetCurrentDirectory();
            string dir = Path.Combine(Path.GetTempPath(), "siptest" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
            try
            {
                int serverPort = SipNet.FreePort(false);
                var server = new SIPServer(new IPEndPoint(IPAddress.Loopback, serverPort));
                // The background thread keeps the receive loop from holding the test process open.
                // OnStartStream records the SDP the server passes on.
                new Thread(server.Start) { IsBackground = true }.Start();
                SDPPacket started = null;
                server.Handler.OnStartStream += (s, sdp) => started = sdp;

                var phone = SipNet.Udp();
                int p = SipNet.Port(phone);
                // Sends one request from the phone socket and returns the first datagram back.
                // cseq also sets the branch suffix, so each request has its own branch. extra is
                // emitted as a header line, so callers always pass one.
                Func<string, string, string, string, SIPMessage> ask = (cmd, to, cseq, extra) =>
                {
                    SipNet.Send(phone, serverPort, SipNet.Text(cmd + " sip:127.0.0.1 SIP/2.0", "Via: SIP/2.0/UDP 127.0.0.1:" + p + ";rport;branch=z9hG4bK" + cseq,
                        "From: <sip:bob@127.0.0.1>;tag=1", "To: <sip:" + to + "@127.0.0.1>", "Call-ID: c1", "CSeq: " + cseq + " " + cmd,
                        "Contact: <sip:bob@127.0.0.1:" + p + ">", extra));
                    return SipNet.Recv(phone);
                };

                // Expires 3600 is checked against now plus 3000 s to leave slack for clock and run
                // time.
                Assert.Equal(SIPMessage.SIPStatus.Ok, ask("REGISTER", "bob", "1", "Expires: 3600").Status);
                Assert.True(File.Exists(Path.Combine(dir, "sessions.xml")));
                SIPSession session = server.Handler.SessionManager.ActiveSessions.Single();
                Assert.True(session.Expires > DateTime.Now.AddSeconds(3000));

                // The same Call-ID updates the same session object: Expires drops to 60 s, so the
                // expiry falls below now plus 120 s, and the CSeq is echoed.
                SIPMessage again = ask("REGISTER", "bob", "2", "Expires: 60");
                Assert.Equal(new object[] { SIPMessage.SIPStatus.Ok, "2 REGISTER" }, new object[] { again.Status, again.CSeq });
                Assert.True(session.Expires < DateTime.Now.AddSeconds(120));

                // A datagram the registrar cannot read does not stop it.
                SipNet.Send(phone, serverPort, "OPTIONS sip:127.0.0.1 SIP/2.0\r\nContent-Length: 4\r\n\r\nab");
                // The datagram before this one has 2 body bytes for a declared 4, the throwing
                // case above. An Ok to this OPTIONS shows the receive loop went on after it.
                SIPMessage options = ask("OPTIONS", "bob", "3", "Accept: application/sdp");
                Assert.Equal(SIPMessage.SIPStatus.Ok, options.Status);
                Assert.Contains("INVITE", options.Allow);

                // alice never registered, so her INVITE is refused with Unauthorized.
                Assert.Equal(SIPMessage.SIPStatus.Unauthorized, ask("INVITE", "alice", "4", "Subject: x").Status);

                // Trying and Ringing arrive as two datagrams, in that order.
                Assert.Equal(SIPMessage.SIPStatus.Trying, ask("INVITE", "bob", "5", "Subject: call").Status);
                Assert.Equal(SIPMessage.SIPStatus.Ringing, SipNet.Recv(phone).Status);
                // A second call rings meanwhile; the CANCEL ends only the first.
                SipNet.Send(phone, serverPort, SipNet.Text("INVITE sip:127.0.0.1 SIP/2.0", "Via: SIP/2.0/UDP 127.0.0.1:" + p + ";rport;branch=z9hG4bK9",
                    "From: <sip:bob@127.0.0.1>;tag=2", "To: <sip:bob@127.0.0.1>", "Call-ID: c2", "CSeq: 9 INVITE", "Contact: <sip:bob@127.0.0.1:" + p + ">"));
                // The second call, c2, gets its own Trying and Ringing.
                Assert.Equal(new[] { SIPMessage.SIPStatus.Trying, SIPMessage.SIPStatus.Ringing }, new[] { SipNet.Recv(phone).Status, SipNet.Recv(phone).Status });
                // The CANCEL reuses CSeq 5 and branch z9hG4bK5 of the first INVITE. It is answered
                // Ok, and then the INVITE itself gets RequestTerminated. Nothing arrives for c2.
                Assert.Equal(SIPMessage.SIPStatus.Ok, ask("CANCEL", "bob", "5", "Subject: call").Status);
                SIPMessage terminated = SipNet.Recv(phone);
                Assert.Equal(new object[] { SIPMessage.SIPStatus.RequestTerminated, "5 INVITE" }, new object[] { terminated.Status, terminated.CSeq });
                Assert.Equal(SIPMessage.SIPStatus.Ok, ask("BYE", "bob", "6", "Subject: call").Status);

                // The registrar calls the phone; the phone accepts with an SDP and gets an ACK.
                SIPCall call = session.CreateCall(new SIPGenerator());
                // The session's last remote endpoint is the phone's socket. The INVITE's request
                // URI is the registered Contact with port p, and From is written without angle
                // brackets.
                server.Send(session.LastRemoteEndPoint.ToIPEndPoint(), session.CreateInvite(call));
                SIPMessage invite = SipNet.Recv(phone);
                Assert.Equal("INVITE sip:bob@127.0.0.1:" + p + " SIP/2.0", invite.CommandRaw);
                Assert.Equal(new[] { call.CallID, "sip:bob@127.0.0.1" }, new[] { invite.CallID, invite.From });
                // CreateCancel is only built here, not sent. It targets the same URI as the
                // INVITE.
                Assert.Equal("CANCEL sip:bob@127.0.0.1:" + p + " SIP/2.0", session.CreateCancel(call).CommandRaw);
                SIPMessage accept = SIPMessage.OkResponseTo(invite);
                accept.SetSDPBody(SDPPacket.Parse(SipNet.GatewaySdp));
                // When the phone's 200 carries an SDP, the server answers with an ACK on the same
                // Call-ID and raises OnStartStream, which fills started.
                SipNet.Send(phone, serverPort, accept.ToString());
                SIPMessage ack = SipNet.Recv(phone);
                Assert.Equal("ACK sip:bob@127.0.0.1:" + p + " SIP/2.0", ack.CommandRaw);
                Assert.Equal(call.CallID, ack.CallID);
                Assert.Equal(7078, started.MediaAttributes[0].Port);

                // A second registrar in the same directory reloads the session.
                var reloaded = new SIPServer(new IPEndPoint(IPAddress.Loopback, SipNet.FreePort(false)));
                SIPSession back = reloaded.Handler.SessionManager.ActiveSessions.Single();
                Assert.Equal("bob", back.Contact.UserName);
                Assert.Equal(p, back.LastRemoteEndPoint.ToIPEndPoint().Port);
                phone.Close();
            }
            finally
            {
                // The directory is restored first, so the one being deleted is not the current
                // directory.
                Directory.SetCurrentDirectory(oldDir);
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// A plain UdpClient plays the server, and SIPClient is pointed at its port. The first
        /// request the client sends is answered Ok, and IsConnected must then turn true within 5 s.
        /// </summary>
        [Fact]
        public void ClientAddressesItsCallAndKeepsReceiving()
        {
            using (var server = SipNet.Udp())
            using (var client = new SIPClient(new IPEndPoint(IPAddress.Loopback, SipNet.Port(server)), "tuer", "geheim", "127.0.0.1"))
            {
                // Each Receive overwrites at with the client's endpoint. send replies to at.Port,
                // so every send must follow a recv.
                var at = new IPEndPoint(IPAddress.Any, 0);
                Func<SIPMessage> recv = () => SIPMessage.FromData(server.Receive(ref at));
                Action<string> send = text => SipNet.Send(server, at.Port, text);
                send(SIPMessage.OkResponseTo(recv()).ToString());
                Assert.True(SpinWait.SpinUntil(() => client.IsConnected, 5000));

                // A call the client places: INFO and BYE go from the client to the callee's tag.
                client.Invite(SDPPacket.Parse(SipNet.GatewaySdp), "3");
                SIPMessage invite = recv(), ok = SIPMessage.OkResponseTo(invite);
                ok.To += ";tag=99";
                send(ok.ToString());
                Assert.Equal(SIPMessage.SIPCommand.Ack, recv().Command);
                client.SendDTMF('5');
                SIPMessage info = recv();
                client.EndCall();
                // Both the DTMF INFO and the BYE must carry the INVITE's From and the callee's tag
                // in To.
                foreach (SIPMessage m in new[] { info, recv() })
                    Assert.Equal(new[] { invite.From, "<sip:3@127.0.0.1>;tag=99" }, new[] { m.From, m.To });

                // A datagram the client cannot read does not stop it.
                send("OPTIONS sip:tuer@127.0.0.1 SIP/2.0\r\nContent-Length: 4\r\n\r\nab");
                // The first OPTIONS has a short body and is dropped. This complete one is answered
                // Ok, which shows the client kept receiving.
                send(SipNet.Text("OPTIONS sip:tuer@127.0.0.1 SIP/2.0", "Via: SIP/2.0/UDP 127.0.0.1;branch=z9hG4bK7", "Call-ID: o1", "CSeq: 1 OPTIONS"));
                Assert.Equal(SIPMessage.SIPStatus.Ok, recv().Status);
            }
        }

        /// <summary>
        /// Relays between a TCP phone and a UDP server in both directions, rewriting Via, Contact
        /// and the request URI each way.
        /// </summary>
        [Fact]
        public void ConverterRelaysTcpPhoneToUdpServer()
        {
            using (var server = SipNet.Udp())
            using (var phone = new TcpClient())
            {
                int tcpPort = SipNet.FreePort(true);
                // The converter is built on a background thread so that the listening it starts
                // there does not block the test.
                new Thread(() => new SIPTransportConverter("127.0.0.1", SipNet.Port(server), "127.0.0.1", tcpPort)) { IsBackground = true }.Start();
                // Retries the connect every 100 ms until the converter is listening. After about
                // 51 failures the SocketException is rethrown.
                for (int i = 0; !phone.Connected; i++)
                {
                    try { phone.Connect(IPAddress.Loopback, tcpPort); }
                    catch (SocketException) { if (i > 50) throw; Thread.Sleep(100); }
                }
                int phonePort = ((IPEndPoint)phone.Client.LocalEndPoint).Port;
                var stream = phone.GetStream();
                Action<string, string> send = (cmd, contact) =>
                {
                    byte[] data = Encoding.UTF8.GetBytes(SipNet.Text(cmd + " sip:127.0.0.1:" + tcpPort + " SIP/2.0",
                        "Via: SIP/2.0/TCP 127.0.0.1:" + phonePort + ";rport;branch=z9hG4bK1", "From: <sip:bob@127.0.0.1:" + tcpPort + ">;tag=1",
                        "To: <sip:bob@127.0.0.1:" + tcpPort + ">", "Call-ID: 1", "CSeq: 1 " + cmd, "Contact: " + contact, "Content-Length: 0"));
                    stream.Write(data, 0, data.Length);
                };

                // On the UDP side the request URI takes the server's port. Via changes from TCP to
                // UDP with the converter's UDP port (from.Port), keeping rport and branch. Contact
                // loses its brackets and points at that UDP port with transport=udp.
                send("REGISTER", "<sip:bob@127.0.0.1:" + phonePort + ";transport=tcp>");
                var from = new IPEndPoint(IPAddress.Any, 0);
                SIPMessage relayed = SIPMessage.FromData(server.Receive(ref from));
                Assert.Equal("REGISTER sip:127.0.0.1:" + SipNet.Port(server) + " SIP/2.0", relayed.CommandRaw);
                Assert.Equal("SIP/2.0/UDP 127.0.0.1:" + from.Port + ";rport;branch=z9hG4bK1", relayed.Via);
                Assert.Equal("sip:bob@127.0.0.1:" + from.Port + ";transport=udp", relayed.Contact);

                // The server's OK goes back to the converter's UDP port and carries the rewritten
                // Contact. The converter must map this back to TCP, to the phone's port and to
                // transport=tcp.
                SIPMessage ok = SIPMessage.OkResponseTo(relayed);
                ok.Contact = relayed.Contact;
                byte[] okData = ok.ToData();
                server.Send(okData, okData.Length, from);
                // Without this timeout, a missing relay would leave ReadNext blocked for good.
                phone.ReceiveTimeout = 5000;
                SIPMessage back = SIPMessage.ReadNext(new StreamReader(stream, Encoding.UTF8));
                Assert.Equal(SIPMessage.SIPStatus.Ok, back.Status);
                Assert.StartsWith("SIP/2.0/TCP 127.0.0.1;", back.Via);
                Assert.Equal("sip:bob@127.0.0.1:" + phonePort + ";transport=tcp", back.Contact);

                // A Contact without angle brackets and parameters is relayed too.
                send("OPTIONS", "sip:bob@10.0.0.5:5060");
                // The bare Contact is expected to gain the parameter in upper case,
                // "transport=UDP", unlike the lower-case form in the bracketed case above.
                Assert.Equal("sip:bob@10.0.0.5:5060;transport=UDP", SIPMessage.FromData(server.Receive(ref from)).Contact);

                // Host names in the request line, From and To pass through.
                byte[] named = Encoding.UTF8.GetBytes(SipNet.Text("OPTIONS sip:door@gw.example SIP/2.0", "Via: SIP/2.0/TCP 127.0.0.1:" + phonePort + ";branch=z9hG4bK2",
                    "From: <sip:bob@gw.example>;tag=2", "To: <sip:door@gw.example>", "Call-ID: 2", "CSeq: 1 OPTIONS", "Content-Length: 0"));
                // Host names are not rewritten. The request line and To keep gw.example as sent.
                stream.Write(named, 0, named.Length);
                SIPMessage m = SIPMessage.FromData(server.Receive(ref from));
                Assert.Equal("OPTIONS sip:door@gw.example SIP/2.0", m.CommandRaw);
                Assert.StartsWith("<sip:door@gw.example>", m.To);
            }
        }

        [Fact]
        public void SsdpReceiveFirstReturnsAnnouncerOrNull()
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // No announcer is running, so null is expected after the 300 ms wait. The lower bound
            // shows it really waited, and the upper bound is generous slack.
            Assert.Null(SsdpReceiver.ReceiveFirst("urn:none", 300));
            Assert.InRange(watch.ElapsedMilliseconds, 250, 15000);

            IPAddress found = null;
            // Waits up to 5 s on another thread. found holds the announcer's address once a
            // matching NT arrives.
            var t = new Thread(() => found = SsdpReceiver.ReceiveFirst("urn:test:door:1", 5000));
            t.Start();
            using (var announcer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // SSDP's port is fixed in the code; the announcement comes as unicast over loopback.
                for (int i = 0; i < 40 && t.IsAlive; i++)
                {
                    // A non-matching NOTIFY goes before the matching one each round, so the NT
                    // filter is exercised. The loop ends once the thread finishes, or after 40
                    // rounds (about 4 s).
                    SipNet.Send(announcer, 1900, "NOTIFY * HTTP/1.1\r\nNT: urn:other\r\n\r\n");
                    SipNet.Send(announcer, 1900, "NOTIFY * HTTP/1.1\r\nNT: urn:test:door:1\r\n\r\n");
                    Thread.Sleep(100);
                }
            }
            Assert.True(t.Join(6000));
            Assert.Equal(IPAddress.Loopback, found);
        }

        [Fact]
        public void MulticastReceiverJoinsGroup()
        {
            int port = SipNet.FreePort(false);
            // Reading /proc/net/igmp ties this test to Linux.
            using (UdpClient rx = MulticastReceiver.Create(new IPEndPoint(IPAddress.Parse("239.1.2.3"), port)))
            {
                // Joined groups are listed in /proc/net/igmp as hex in host order (239.1.2.3 -> 030201EF).
                Assert.Contains("030201EF", File.ReadAllText("/proc/net/igmp"));
                // A plain unicast datagram to the same port on loopback must also reach the
                // receiver, not only group traffic.
                rx.Client.ReceiveTimeout = 5000;
                using (var tx = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                    SipNet.Send(tx, port, "hello");
                var ep = new IPEndPoint(IPAddress.Any, 0);
                Assert.Equal("hello", Encoding.UTF8.GetString(rx.Receive(ref ep)));
            }
        }
    }
}
