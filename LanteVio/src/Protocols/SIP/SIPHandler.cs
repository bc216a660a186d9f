/*
 * Dispatches incoming SIP messages for SIPServer and sends replies back through it. OPTIONS is
 * answered directly. Every other message needs a session from the session manager; REGISTER
 * creates one and saves the sessions file, and any other message without a session gets
 * Unauthorized. Requests are handled in OnCommand, and responses (Command Invalid) are routed to
 * OnStatus. Ringing INVITEs are kept so that a later CANCEL can answer them.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;

namespace LanteVio.Protocols.SIP
{
    public class SIPHandler
    {
        public delegate void SIPEvent(SIPSession session);
        public delegate void SIPStreamEvent(SIPSession session, Protocols.SDP.SDPPacket sdp);

        /// <summary>
        /// Loaded from "sessions.xml" in the constructor. The same file is rewritten whenever a
        /// session is created or removed.
        /// </summary>
        private SIPSessionManager _Sessions;
        private SIPServer _Server;
        private LanteVio.GStreamer.GStream _GStream;
        // Each ringing INVITE by its Call-ID, so a CANCEL ends the call it names.
        Dictionary<string, SIPMessage> _InviteMessages = new Dictionary<string, SIPMessage>();

        /// <summary>
        /// Raised when a 200 OK for a known call carries an SDP body, passing the parsed SDP along.
        /// </summary>
        public event SIPStreamEvent OnStartStream;

        public SIPHandler(SIPServer server)
        {
            _Server = server;
            _GStream = new GStreamer.GStream();
            // Any failure while loading the saved sessions, such as a missing or malformed file,
            // falls back to an empty manager.
            try
            {
                _Sessions = SIPSessionManager.FromFile("sessions.xml");
            }
            catch
            {
                _Sessions = new SIPSessionManager();
            }
        }

        public SIPSessionManager SessionManager
        {
            get { return _Sessions; }
        }

        public void OnMessage(IPEndPoint remoteEndPoint, IPEndPoint localEndPoint, SIPMessage message)
        {
            // OPTIONS is answered before the session lookup, so even unknown peers receive the
            // capability list.
            if (message.Command == SIPMessage.SIPCommand.Options)
            {
                SIPMessage ok = SIPMessage.OkResponseTo(message);
                ok.Allow = "INVITE, ACK, BYE, CANCEL, OPTIONS, MESSAGE, SUBSCRIBE, NOTIFY, INFO, REGISTER";
                ok.Accept = "application/sdp";
                _Server.Send(remoteEndPoint, ok);
                return;
            }
            SIPSession session = _Sessions.FindSession(remoteEndPoint, message);

            if (message.Command == SIPMessage.SIPCommand.Register)
            {
                // The first REGISTER creates the session and saves it, then falls through to
                // OnCommand, which sends the 200 OK because the session now exists.
                if (session == null)
                {
                    session = _Sessions.CreateSession(remoteEndPoint, localEndPoint, message);
                    _Sessions.ToFile("sessions.xml");
                }
                else
                {
                    // A repeat REGISTER updates the expiry only when Expires holds a number; the
                    // OK is sent either way.
                    int newexpires;
                    if (!string.IsNullOrEmpty(message.Expires) && int.TryParse(message.Expires, out newexpires))
                    {
                        session.SetExpires(newexpires);
                    }
                    _Server.Send(remoteEndPoint, SIPMessage.ResponseTo(message, SIPMessage.SIPStatus.Ok));
                    return;
                }
            }

            Console.WriteLine(message.Command + " - " + message.Status);
            
            if (session != null)
            {
                OnCommand(session, remoteEndPoint, localEndPoint, message);
            }
            else
            {
                // Every message other than OPTIONS or REGISTER from a peer without a session is
                // answered with Unauthorized.
                _Server.Send(remoteEndPoint, SIPMessage.ResponseTo(message, SIPMessage.SIPStatus.Unauthorized));
            }
        }

        public void OnStatus(SIPSession session, IPEndPoint remoteEndPoint, IPEndPoint localEndPoint, SIPMessage message)
        {
            switch (message.Status)
            {
                case SIPMessage.SIPStatus.Ok:
                    // A 200 OK is acknowledged only when it matches a call in the session. An
                    // unmatched OK is answered with CallLegTransactionDoesNotExist instead.
                    SIPCall call = session.FindCall(message);
                    if (call != null)
                    {
                        if (message.ContentType == "application/sdp")
                        {
                            SDP.SDPPacket sdp = SDP.SDPPacket.Parse(message.Body);
                            if (OnStartStream != null)
                            {
                                OnStartStream(session, sdp);
                            }
                        }
                        _Server.Send(remoteEndPoint, session.CreateAck(call));
                        break;
                    }
                    _Server.Send(remoteEndPoint, SIPMessage.ResponseTo(message, SIPMessage.SIPStatus.CallLegTransactionDoesNotExist));
                    break;

                // When the peer reports that the call leg does not exist, the whole session is
                // dropped and the sessions file is rewritten.
                case SIPMessage.SIPStatus.CallLegTransactionDoesNotExist:
                    _Sessions.RemoveSession(session);
                    _Sessions.ToFile("sessions.xml");
                    break;

                case SIPMessage.SIPStatus.Declined:
                case SIPMessage.SIPStatus.BusyHere:
                    Console.WriteLine("declined or busy");
                    break;
            }
        }

        public void OnCommand(SIPSession session, IPEndPoint remoteEndPoint, IPEndPoint localEndPoint, SIPMessage message)
        {
            switch (message.Command)
            {
                case SIPMessage.SIPCommand.Register:
                    _Server.Send(remoteEndPoint, SIPMessage.OkResponseTo(message));
                    break;
                case SIPMessage.SIPCommand.Invite:
                    // Keyed by Call-ID, so a repeated INVITE for the same call replaces the stored
                    // one.
                    _InviteMessages[message.CallID] = message;
                    Console.WriteLine("invite");
                    SIPAddress.Parse(message.From);
                    SIPAddress.Parse(message.To);
                    SIPAddress.Parse(message.Contact);

                    // Trying is sent before Ringing, and the call is left ringing; no final answer
                    // to the INVITE is sent here.
                    _Server.Send(remoteEndPoint, SIPMessage.TryingResponseTo(message));
                    _Server.Send(remoteEndPoint, SIPMessage.RingingResponseTo(message));
                    break;

                case SIPMessage.SIPCommand.Bye:
                    _Server.Send(remoteEndPoint, SIPMessage.OkResponseTo(message));
                    // Stops the media stream whatever call the BYE belongs to.
                    _GStream.Stop();
                    break;

                case SIPMessage.SIPCommand.Cancel:
                    Console.WriteLine("cancel");
                    SIPAddress.Parse(message.From);
                    SIPAddress.Parse(message.To);
                    SIPAddress.Parse(message.Contact);
                    // The CANCEL itself gets a 200 OK first. If the INVITE it names is still
                    // stored, that INVITE is then closed with Request Terminated and forgotten.
                    _Server.Send(remoteEndPoint, SIPMessage.OkResponseTo(message));
                    SIPMessage invite;
                    if (_InviteMessages.TryGetValue(message.CallID, out invite))
                    {
                        _InviteMessages.Remove(message.CallID);
                        _Server.Send(remoteEndPoint, SIPMessage.RequestTerminatedResponseTo(invite));
                    }
                    break;

                case SIPMessage.SIPCommand.Invalid:
                    // its a status response
                    OnStatus(session, remoteEndPoint, localEndPoint, message);
                    break;
            }
        }
    }

}
