/*
 * Keeps state for SIP peers known from a registration message: each SIPSession records the peer's
 * addresses, expiry and last contact time, plus the calls started with it. SIPSessionManager owns
 * the session list, finds a session by the To header, and saves or restores the list as XML. A
 * session builds INVITE, CANCEL and ACK requests for its calls from one template, so RemoteName
 * and LocalName must be set first, as CreateSessionFromRegister does.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace LanteVio.Protocols.SIP
{
    public class SIPSession
    {
        /// <summary>
        /// Public so XmlSerializer writes the calls with the session; Calls exposes the same list
        /// as an enumeration.
        /// </summary>
        public List<SIPCall> _Calls;

        public SIPSession()
        {
            _Calls = new List<SIPCall>();
        }

        public IEnumerable<SIPCall> Calls
        {
            get
            {
                return _Calls;
            }
        }

        public SIPAddress Contact { get; set; }

        public SIPAddress LocalName { get; set; }

        public SIPAddress RemoteName { get; set; }

        public SIPAddress Via { get; set; }

        public string UserAgent { get; set; }

        public DateTime LastKeepAlive { get; set; }

        public DateTime Expires { get; set; }

        public SerializableIPEndPoint LastRemoteEndPoint { get; set; }

        public SerializableIPEndPoint LastLocalEndPoint { get; set; }

        public SIPCall FindCall(SIPMessage message)
        {
            // Matches on Call-ID alone; returns null when no call of this session has that ID.
            return _Calls.Find((call) => call.CallID == message.CallID);
        }

        public SIPCall CreateCall(SIPGenerator generator)
        {
            SIPCall call = SIPCall.Create(generator);
            _Calls.Add(call);
            return call;
        }


        /// <summary>
        /// Every request reuses the call's InviteBranch in Via and the fixed sequence number 20, so
        /// CreateCancel yields CSeq "20 CANCEL" with the same branch as the INVITE.
        /// </summary>
        private SIPMessage CreateActionFromCall(SIPCall call, string action)
        {
            SIPMessage message = new SIPMessage();
            message.CommandRaw = action + " " + RemoteName.GetSipAddressString() + " SIP/2.0";
            message.Via = "SIP/2.0/UDP " + RemoteName.GetAddressString() + ";rport;branch=" + call.InviteBranch;
            message.UserAgent = "Test";
            message.CallID = call.CallID;
            message.CSeq = "20 " + action;
            message.From = LocalName.ToString();
            message.To = RemoteName.ToString();
            message.MaxForwards = "70";
            message.Contact = RemoteName.ToString();
            return message;
        }

        public SIPMessage CreateInvite(SIPCall call)
        {
            var ret = CreateActionFromCall(call, "INVITE");
            ret.Subject = "call";
            return ret;
        }

        public SIPMessage CreateCancel(SIPCall call)
        {
            return CreateActionFromCall(call, "CANCEL");
        }

        public SIPMessage CreateAck(SIPCall call)
        {
            return CreateActionFromCall(call, "ACK");
        }

        /// <summary>
        /// Stored in local time; IsExpired compares against the same clock.
        /// </summary>
        public void SetExpires(int seconds)
        {
            Expires = DateTime.Now.AddSeconds(seconds);
        }

        public bool IsExpired
        {
            get
            {
                return Expires <= DateTime.Now;
            }
        }

        public static SIPSession CreateSessionFromRegister(IPEndPoint remoteEndPoint, IPEndPoint localEndPoint, SIPMessage message)
        {
            SIPSession ret = new SIPSession();
            ret.LastRemoteEndPoint = SerializableIPEndPoint.FromIPEndPoint(remoteEndPoint);
            ret.LastLocalEndPoint = SerializableIPEndPoint.FromIPEndPoint(localEndPoint);

            // The remote name is the Contact header and the local name the To header; int.Parse
            // throws when Expires is not an integer.
            ret.Via = SIPAddress.ParseSingle(message.Via);
            ret.Contact = SIPAddress.ParseSingle(message.Contact);
            ret.RemoteName = ret.Contact;
            ret.LocalName = SIPAddress.ParseSingle(message.To);

            ret.SetExpires(int.Parse(message.Expires));
            // Also stamps LastKeepAlive and takes the UserAgent from the message.
            ret.OnPacketRecieved(message);
            return ret;
        }

        public void OnPacketRecieved(SIPMessage message)
        {
            LastKeepAlive = DateTime.Now;
            UserAgent = message.UserAgent;
        }
    }

    public class SIPSessionManager
    {
        private List<SIPSession> _ActiveSessions;

        public SIPSessionManager()
        {
            _ActiveSessions = new List<SIPSession>();
        }

        public IEnumerable<SIPSession> ActiveSessions
        {
            get
            {
                return _ActiveSessions;
            }
        }

        /// <summary>
        /// A session matches when its Contact host and user equal those in the message's To header;
        /// the first match wins and null means none.
        /// </summary>
        public SIPSession FindSession(IPEndPoint remote, SIPMessage message)
        {
            var sipTo = SIPAddress.ParseSingle(message.To);
            return _ActiveSessions.Find((session) => session.Contact.HostName == sipTo.HostName && session.Contact.UserName == sipTo.UserName);
        }

        public SIPSession CreateSession(IPEndPoint remoteEndPoint, IPEndPoint localEndPoint, SIPMessage message)
        {
            SIPSession session = SIPSession.CreateSessionFromRegister(remoteEndPoint, localEndPoint, message);
            _ActiveSessions.Add(session);
            return session;
        }

        public void RemoveSession(SIPSession session)
        {
            _ActiveSessions.Remove(session);
        }

        /// <summary>
        /// XmlSerializer covers public read/write properties and public fields such as _Calls, but
        /// not getter-only ones like Calls or IsExpired; File.Create overwrites an existing file.
        /// </summary>
        public void ToFile(string fileName)
        {
            using (var file = File.Create(fileName))
            {
                var ser = new XmlSerializer(typeof(List<SIPSession>));
                ser.Serialize(file, _ActiveSessions);
            }
        }

        public static SIPSessionManager FromFile(string fileName)
        {
            using (var file = File.OpenRead(fileName))
            {
                var ser = new XmlSerializer(typeof(List<SIPSession>));
                // DTDs are prohibited, so a document containing one throws XmlException, and no
                // resolver is set for external resources.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (var reader = XmlReader.Create(file, settings))
                {
                    return new SIPSessionManager()
                    {
                        _ActiveSessions = (List<SIPSession>)ser.Deserialize(reader)
                    };
                }
            }
        }
    }

    public class SIPCall
    {
        public SIPCall()
        {
        }

        public string CallID { get; set; }

        public string InviteBranch { get; set; }

        /// <summary>
        /// Call-ID and Via branch are both drawn from the generator when the call is created.
        /// </summary>
        public static SIPCall Create(SIPGenerator generator)
        {
            var ret = new SIPCall();
            ret.CallID = generator.CreateCallID();
            ret.InviteBranch = generator.CreateBranch();
            return ret;
        }
    }
}
