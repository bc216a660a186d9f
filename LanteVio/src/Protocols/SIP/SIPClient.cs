/*
 * Runs a SIP user agent over one UDP socket: it registers with a server, keeps the registration
 * alive, places and answers calls whose media offers travel as SDP bodies, and handles incoming
 * cancels and hang-ups. The constructor starts two threads at once: TimerRun sends REGISTER and
 * renews it at half the expiry, while Run receives datagrams from the server's address and
 * dispatches them through OnMessage and OnStatus. The last request sent and the held INVITE are
 * shared between these threads and the caller's methods. This lets a 401 challenge resend the
 * request with credentials and lets DTMF, EndCall and AcceptCall address the current dialog.
 * Dispose unregisters and stops both threads.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using LanteVio.Protocols.SDP;

namespace LanteVio.Protocols.SIP
{
    public class SIPClient : IDisposable
    {
        #region "Members"

        /// <summary>
        /// Bound to port 0, so the operating system picks the local port, which is read back into
        /// _LocalPort for the Via and Contact headers.
        /// </summary>
        UdpClient _Udp;

        IPEndPoint _ServerEndPoint;

        string _UserName;

        string _SipID;

        string _Password;

        SIPGenerator _Generator;

        int _LocalPort;

        string _LocalAddress;

        /// <summary>
        /// Created once per client and used as the local tag in every dialog and reply.
        /// </summary>
        string _Tag;

        string _Line;

        SIPCall _ActiveCall;

        /// <summary>
        /// The INVITE of the current call: the incoming one, or an outgoing one after it was
        /// answered, rewritten so that From is the remote party.
        /// </summary>
        SIPMessage _InviteMessage;

        Thread _RecieveThread;

        Thread _TimerThread;

        /// <summary>
        /// Written by Send(SIPMessage) before each send, so after any reply goes out it holds that
        /// reply rather than the request.
        /// </summary>
        SIPMessage _LastSent;

        Status _CurrentStatus;

        bool _CurrentCallActive;

        bool _ShouldRun;

        int _RegisterTrys;

        /// <summary>
        /// Seconds requested in each REGISTER's Expires header; 60 at start, and set to 0 by
        /// Dispose to unregister.
        /// </summary>
        int _Expire;

        /// <summary>
        /// Starts at MinValue so that the timer's first pass registers at once.
        /// </summary>
        DateTime _LastRegister;

        /// <summary>
        /// Starts signalled, so the timer's first wait returns at once and only re-checks the time;
        /// Dispose signals it to end a wait.
        /// </summary>
        AutoResetEvent _TimerEvent;

        /// <summary>
        /// Set only when the server confirms an unregister with Expires 0; Dispose waits on it.
        /// </summary>
        AutoResetEvent _UnregisteredEvent;

        /// <summary>
        /// Used and incremented by each built request; starts at 2 and is reset to 2 by an incoming
        /// INVITE.
        /// </summary>
        int _CSeq;

        #endregion

        #region "Constructor, dispose, and factory methods"

        /// <summary>
        /// The threads are started last because both read the fields at once; the timer thread
        /// sends the first REGISTER as soon as it runs.
        /// </summary>
        public SIPClient(IPEndPoint serverEndPoint, string userName, string password, string localAddress)
        {
            _LastSent = null;

            _Generator = new SIPGenerator();

            _Udp = new UdpClient(0);
            _LocalPort = ((IPEndPoint)_Udp.Client.LocalEndPoint).Port;

            _ServerEndPoint = serverEndPoint;

            _UserName = userName;
            _Password = password;
            _SipID = userName;

            _LocalAddress = localAddress;

            _Tag = _Generator.CreateTag();

            _Line = _Generator.CreateLine();

            _ActiveCall = null;

            _RegisterTrys = 0;

            _Expire = 60;

            _LastRegister = DateTime.MinValue;

            _CSeq = 2;

            _TimerEvent = new AutoResetEvent(true);
            _UnregisteredEvent = new AutoResetEvent(false);

            _ShouldRun = true;

            _RecieveThread = new Thread(Run);
            _RecieveThread.Name = "SIP-Client ReceiveThread";
            _RecieveThread.Start();

            _TimerThread = new Thread(TimerRun);
            _TimerThread.Name = "SIP-Client TimerThread";
            _TimerThread.Start();
        }

        /// <summary>
        /// The order matters: unregister first, wait up to one second for the server to confirm,
        /// then stop the loops, wake the timer, and close the socket so the blocked Receive throws
        /// and the receive loop can see _ShouldRun is false before both threads are joined.
        /// </summary>
        public void Dispose()
        {
            if (IsConnected)
            {
                _Expire = 0;
                // If the server answers this with 401, the receive thread resends the same
                // message, still with Expires 0, carrying credentials.
                SendRegister(null);
            }

            // When not connected, nothing sets this event, so the full second passes.
            _UnregisteredEvent.WaitOne(1000);

            _ShouldRun = false;
            _TimerEvent.Set();
            _Udp.Close();
            _RecieveThread.Join();
            _TimerThread.Join();
        }

        #endregion

        #region Status

        public delegate void OnStatusChangedDelegate(Status status);
        public delegate void OnCallStatusChangedDelegate(bool active);

        public enum Status
        {
            Connecting,
            Connected,
            ConnectionTimeout,
            Disconnected,
            InvalidLogin,
            TemporarilyUnavailable
        }

        public bool IsConnected
        {
            get
            {
                return (_CurrentStatus == Status.Connected);
            }
        }

        /// <summary>
        /// Raises OnStatusChange only when the status really changes, on the calling thread, which
        /// for server responses is the receive thread.
        /// </summary>
        private void UpdateStatus(Status status)
        {
            if (status != _CurrentStatus)
            {
                _CurrentStatus = status;
                if (OnStatusChange != null)
                {
                    OnStatusChange(status);
                }
            }
        }

        private void UpdateCallStatus(bool active)
        {
            if (active != _CurrentCallActive)
            {
                _CurrentCallActive = active;
                if (OnCallStatusChange != null)
                {
                    OnCallStatusChange(active);
                }
            }
        }

        public event OnStatusChangedDelegate OnStatusChange;

        public event OnCallStatusChangedDelegate OnCallStatusChange;
        #endregion

        #region "Listeners"

        public delegate void SipSdpEventDelegate(SDPPacket sdp);

        public delegate void SipEventDelegate();

        public event SipSdpEventDelegate OnInvite;

        public event SipEventDelegate OnEnd;

        public event SipSdpEventDelegate OnAccept;

        public event SipEventDelegate OnBusy;

        #endregion

        #region "Thread function"

        private void TimerRun()
        {
            while (_ShouldRun)
            {
                try
                {
                    // **********************
                    // Work out if we need to
                    //  register again
                    // **********************

                    DateTime dtNow = DateTime.Now;

                    // With _Expire 60 and the last REGISTER 31 seconds ago, 31 > 30, so a new one
                    // is sent now.
                    TimeSpan tsLastRegister = dtNow - _LastRegister;
                    // Integer division: an odd _Expire such as 61 gives 30, not 30.5. With _Expire 0,
                    // set by Dispose to unregister, nothing is renewed any more.
                    if (_Expire > 0 && tsLastRegister.TotalSeconds > _Expire / 2)
                    {
                        _LastRegister = dtNow;
                        SendRegister();
                    }

                    // **********************
                    // sleep until we have
                    //  to register again
                    // **********************

                    TimeSpan tsRemaining = _LastRegister.AddSeconds(_Expire / 2) - DateTime.Now;
                    // A wait is made only for a positive remainder; a due or overdue renewal loops
                    // straight back to send. After Dispose's unregister the wait lasts until its
                    // signal.
                    if (tsRemaining.TotalSeconds > 0)
                    {
                        _TimerEvent.WaitOne(tsRemaining);
                    }
                    else if (_Expire == 0)
                    {
                        _TimerEvent.WaitOne();
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and the loop continues; once Dispose has cleared
                    // _ShouldRun they pass silently.
                    if (_ShouldRun)
                    {
                        Thread.Sleep(1);
                        Console.WriteLine(ex.StackTrace);
                    }
                }
            }
        }

        /// <summary>
        /// Receive loop. Datagrams whose source address differs from the server's are dropped; the
        /// port is not compared. An exception drops only the message at hand; the loop ends when
        /// Dispose clears _ShouldRun and closes the socket.
        /// </summary>
        private void Run()
        {
            IPEndPoint endPoint = null;
            while (_ShouldRun)
            {
                try
                {
                    // Blocks until a datagram arrives and fills endPoint with its sender.
                    byte[] data = _Udp.Receive(ref endPoint);
                    if (!IsFromServer(endPoint))
                    {
                        continue;
                    }
                    // Data that does not yield a message is dropped.
                    SIPMessage sipMessage = SIPMessage.FromData(data);
                    if (sipMessage != null)
                    {
                        OnMessage(endPoint, sipMessage);
                    }
                }
                catch (Exception ex)
                {
                    if (_ShouldRun)
                    {
                        Thread.Sleep(1);
                        Console.WriteLine(ex.StackTrace);
                    }
                }
            }

        }

        private bool IsFromServer(IPEndPoint endPoint)
        {
            return endPoint != null && endPoint.Address.Equals(_ServerEndPoint.Address);
        }

        private void OnMessage(IPEndPoint endPoint, SIPMessage message)
        {
            Console.WriteLine("{0}-{1}", message.Command, message.Status);
            // Messages whose Command is Invalid are handled by status in OnStatus; requests are
            // answered here.
            switch (message.Command)
            {
                case SIPMessage.SIPCommand.Invalid:
                    OnStatus(endPoint, message);
                    break;
                case SIPMessage.SIPCommand.Options:
                    SendOptions(message);
                    break;
                // With no OnInvite handler the call is refused with Busy Here; otherwise Trying,
                // dialog establishment and Ringing go out, the last two with the local tag on To,
                // and the handler gets the offered SDP to decide on AcceptCall.
                case SIPMessage.SIPCommand.Invite:
                    _CSeq = 2;
                    if (OnInvite != null)
                    {
                        _InviteMessage = message;
                        SendTrying(message);
                        SendDialogEstablishment(message);
                        SendRinging(message);

                        OnInvite(LanteVio.Protocols.SDP.SDPPacket.Parse(message.Body));
                    }
                    else
                    {
                        Send(SIPMessage.ResponseTo(message, SIPMessage.SIPStatus.BusyHere));
                    }
                    break;
                case SIPMessage.SIPCommand.Cancel:
                    SendOk(message);
                    // Send stores each reply in _LastSent, so the last message sent is the cancel
                    // reply, not the INVITE. The 487 answers the cancelled INVITE.
                    _ActiveCall = null;
                    SendRequestCancelled(_InviteMessage);
                    if (OnEnd != null)
                    {
                        OnEnd();
                    }
                    break;
                // The BYE is acknowledged with 200 OK and the call is dropped before OnEnd is
                // raised.
                case SIPMessage.SIPCommand.Bye:
                    SendOk(message);
                    _ActiveCall = null;
                    if (OnEnd != null)
                    {
                        OnEnd();
                    }
                    break;
            }
        }

        private void OnStatus(IPEndPoint endPoint, SIPMessage message)
        {
            switch (message.Status)
            {
                case SIPMessage.SIPStatus.TemporarilyUnavailable:
                    UpdateStatus(Status.TemporarilyUnavailable);
                    break;
                case SIPMessage.SIPStatus.Unauthorized:
                    // A challenged request other than REGISTER is first acknowledged with an ACK
                    // to its URI; _LastSent is restored afterwards because Send overwrites it with
                    // the ACK.
                    if (_LastSent != null && _LastSent.Command != SIPMessage.SIPCommand.Register)
                    {
                        SIPMessage ackMessage = SIPMessage.ResponseTo(message);
                        ackMessage.SetCommand(SIPMessage.SIPCommand.Ack, _LastSent.Uri);
                        SIPMessage sentMessage = _LastSent;
                        Send(ackMessage);
                        _LastSent = sentMessage;
                    }
                    // If the challenged request already carried credentials, they were refused:
                    // the status becomes InvalidLogin and nothing is resent, so a wrong password
                    // does not loop.
                    if (_LastSent != null && _LastSent.Authorization != null)
                    {
                        UpdateStatus(Status.InvalidLogin);
                    }
                    else if (_LastSent != null && message.WWWAuthenticate != null)
                    {
                        // The answer is computed from the challenge with the request's own method
                        // name and URI; a fresh Call-ID and branch make the resend a new
                        // transaction.
                        _LastSent.Authorization = message.WWWAuthenticate.Authentificate(_UserName, _Password, _LastSent.Uri, SIPMessage.SIPCommandToString(_LastSent.Command));
                        _LastSent.CallID = _Generator.CreateCallID();
                        _LastSent.Via = "SIP/2.0/UDP " + _LocalAddress + ":" + _LocalPort + ";rport;branch=" + _Generator.CreateBranch();
                        Send(_LastSent);
                    }
                    break;
                // The server no longer knows the dialog, so the call is dropped and OnEnd is
                // raised.
                case SIPMessage.SIPStatus.CallLegTransactionDoesNotExist:
                    _ActiveCall = null;
                    if (OnEnd != null)
                    {
                        OnEnd();
                    }
                    break;
                // The refusal is acknowledged with an ACK to the URI of the last request sent, and
                // OnBusy is raised.
                case SIPMessage.SIPStatus.BusyHere:
                    {
                        _ActiveCall = null;
                        SIPMessage ackMessage = SIPMessage.ResponseTo(message);
                        ackMessage.SetCommand(SIPMessage.SIPCommand.Ack, _LastSent.Uri);
                        Send(ackMessage);
                        if (OnBusy != null)
                        {
                            OnBusy();
                        }
                        break;
                    }
                case SIPMessage.SIPStatus.Ok:
                    {
                        int expires = 0;
                        if (message.IsResponseTo(SIPMessage.SIPCommand.Register) && int.TryParse(message.Expires, out expires))
                        {
                            // Signals only when an unregister was asked and confirmed; for example
                            // a 200 to REGISTER with Expires "60" while _Expire is 60 does nothing
                            // here.
                            if (expires == _Expire && expires == 0)
                            {
                                _UnregisteredEvent.Set();
                            }
                        }
                        if (message.IsResponseTo(SIPMessage.SIPCommand.Bye))
                        {
                            _ActiveCall = null;
                            if (OnEnd != null)
                            {
                                OnEnd();
                            }
                        }
                        if (message.IsResponseTo(SIPMessage.SIPCommand.Invite))
                        {
                            // The INVITE becomes the dialog only when answered, so a refused one
                            // leaves a pending door call's INVITE in place. It is held as an
                            // incoming one is, From the callee with its tag and To this user, so
                            // that DTMF and EndCall address both kinds of call alike.
                            _InviteMessage = _LastSent;
                            _InviteMessage.From = message.To;
                            _InviteMessage.To = "<sip:" + _SipID + "@" + _LocalAddress + ">";
                            SIPMessage ackMessage = SIPMessage.ResponseTo(message);
                            ackMessage.SetCommand(SIPMessage.SIPCommand.Ack, _LastSent.Uri);
                            Send(ackMessage);

                            if (message.ContentType == "application/sdp")
                            {
                                if (OnAccept != null)
                                {
                                    OnAccept(SDPPacket.Parse(message.Body));
                                }
                            }
                        }
                        // Every 200 OK sets Connected, including replies to BYE, INVITE and the
                        // unregister.
                        UpdateStatus(Status.Connected);
                        break;
                    }
                default:
                    break;
            }
        }

        #endregion

        #region "Send Methods"

        /// <summary>
        /// This overload sends to any endpoint and does not record _LastSent.
        /// </summary>
        public void Send(IPEndPoint endPoint, SIPMessage message)
        {
            message.ContentLength = 0;
            byte[] data = message.ToData();
            _Udp.Send(data, data.Length, endPoint);
        }

        /// <summary>
        /// The message is recorded as _LastSent so that an Unauthorized response can resend it with
        /// credentials. Only this overload records it, before sending, since the answer may come
        /// back at once.
        /// </summary>
        public void Send(SIPMessage message)
        {
            _LastSent = message;
            Send(_ServerEndPoint, message);
        }

        /// <summary>
        /// Copies the dialog headers Via, To, From, Call-ID and CSeq from the original, then sends
        /// to the server and records the message as _LastSent.
        /// </summary>
        public void SendReply(SIPMessage message, SIPMessage original)
        {
            message.ContentLength = 0;
            message.Via = original.Via;
            message.To = original.To;
            message.From = original.From;
            message.CallID = original.CallID;
            message.CSeq = original.CSeq;

            Send(message);
        }
        #endregion

        #region "SendRegister"

        /// <summary>
        /// The timer thread uses this form; credentials are added only when a 401 challenge
        /// arrives.
        /// </summary>
        public void SendRegister()
        {
            SendRegister(null);
        }

        private SIPMessage BuildRequest(SIPMessage.SIPCommand cmd, string callID)
        {
            return BuildRequest(cmd, callID, _LocalAddress);
        }

        /// <summary>
        /// The request URI is "sip:" plus uri, and the other overload uses the local address. From
        /// and To both name this user, From with the local tag; callers override To and From for
        /// dialogs. With _CSeq 2 a REGISTER gets "2 REGISTER" and the next request uses 3.
        /// </summary>
        private SIPMessage BuildRequest(SIPMessage.SIPCommand cmd, string callID, string uri)
        {
            SIPMessage message = new SIPMessage();

            message.SetCommand(cmd, "sip:" + uri);
            message.Via = "SIP/2.0/UDP " + _LocalAddress + ":" + _LocalPort + ";rport;branch=" + _Generator.CreateBranch();
            message.From = "<sip:" + _SipID + "@" + _LocalAddress + ">;tag=" + _Tag;
            message.To = "<sip:" + _SipID + "@" + _LocalAddress + ">";
            message.CallID = callID;
            message.CSeq = _CSeq.ToString() + " " + SIPMessage.SIPCommandToString(cmd);
            _CSeq++;
            message.Contact = "<sip:" + _SipID + "@" + _LocalAddress + ":" + _LocalPort + ";line=" + _Line + ">";
            message.MaxForwards = "70";

            return message;
        }

        /// <summary>
        /// Each REGISTER gets a new Call-ID, and Expires is taken from _Expire when it is built.
        /// </summary>
        public void SendRegister(SIPAuthenticate authentificate)
        {
            _RegisterTrys += 1;

            SIPMessage message = BuildRequest(SIPMessage.SIPCommand.Register, _Generator.CreateCallID());

            message.Expires = _Expire.ToString();

            message.Authorization = authentificate;

            Send(message);
        }

        public bool IsCallActive
        {
            get
            {
                return (_ActiveCall != null);
            }
        }

        /// <summary>
        /// Only one outgoing call is allowed at a time. The callee is addressed at the server's IP,
        /// and the answered INVITE is kept so that DTMF and EndCall can reuse its Call-ID.
        /// </summary>
        public void Invite(SDPPacket sdp, string name)
        {
            if (_ActiveCall != null)
            {
                throw new InvalidProgramException();
            }

            // The call is set before sending, so a second Invite throws even before the first is
            // answered; it is cleared by Busy Here, a BYE or its 200 OK, CANCEL, or an
            // unknown-dialog response.
            _ActiveCall = SIPCall.Create(_Generator);

            SIPMessage message = BuildRequest(SIPMessage.SIPCommand.Invite, _ActiveCall.CallID, name + "@" + _ServerEndPoint.Address.ToString());

            // Replaces BuildRequest's own address with the callee's, without a tag.
            message.To = "<sip:" + name + "@" + _ServerEndPoint.Address.ToString() + ">";

            message.SetSDPBody(sdp);

            message.Allow = "INVITE, ACK, CANCEL, OPTIONS, BYE, REFER, NOTIFY, MESSAGE, SUBSCRIBE, INFO";

            message.Subject = "call";

            Send(message);
        }

        #endregion

        #region "DTMF"
        // Send the sequence of dtmf keys.
        public void SendDTMF(string keys)
        {
            // Each character is sent in order as its own INFO request.
            System.Collections.IEnumerator myEnumerator = keys.GetEnumerator();
            while (myEnumerator.MoveNext())
            {
                char c = (char)myEnumerator.Current;
                SendDTMF(c);
            }
        }

        // Send just one key of dtmf
        public void SendDTMF(char key)
        {
            // Without a held INVITE the key is dropped silently.
            if (_InviteMessage != null)
            {
                // The dialog's Call-ID is reused, but CSeq comes from the client's own counter.
                SIPMessage message = BuildRequest(SIPMessage.SIPCommand.Info, _InviteMessage.CallID);
                message.To = _InviteMessage.From;
                // _InviteMessage.To has no tag, so the local tag added here becomes the From tag.
                message.From = _InviteMessage.To + ";tag=" + _Tag;
                message.SetDTMFBody(key);
                Send(message);
            }
        }
        #endregion

        #region "Call"

        /// <summary>
        /// Sends BYE in the held dialog, with To and From set the same way as for DTMF; _ActiveCall
        /// is cleared only when the 200 OK to the BYE arrives.
        /// </summary>
        public void EndCall()
        {
            if(_InviteMessage != null)
            {
                SIPMessage message = BuildRequest(SIPMessage.SIPCommand.Bye, _InviteMessage.CallID);
                message.To = _InviteMessage.From;
                message.From = _InviteMessage.To + ";tag=" + _Tag;
                Send(message);
            }
        }

        /// <summary>
        /// Answers the held INVITE with 200 OK and the local SDP, tagging To with the local tag;
        /// this Contact has no line parameter. Does nothing if no INVITE is held.
        /// </summary>
        public void AcceptCall(LanteVio.Protocols.SDP.SDPPacket sdp)
        {
            if (_InviteMessage != null)
            {
                SIPMessage message = SIPMessage.ResponseTo(_InviteMessage, SIPMessage.SIPStatus.Ok);
                message.SetSDPBody(sdp);
                message.To = message.To + ";tag=" + _Tag;
                message.Contact = "<sip:" + _SipID + "@" + _LocalAddress + ":" + _LocalPort + ">";
                Send(message);
                // Marks a call as active so that IsCallActive reports it and Invite refuses a
                // second call.
                _ActiveCall = new SIPCall();
            }
        }
        #endregion

        #region "Send by name only"

        /// <summary>
        /// Trying carries no To tag, unlike the two provisional replies that follow it.
        /// </summary>
        private void SendTrying(SIPMessage message)
        {
            Send(SIPMessage.ResponseTo(message, SIPMessage.SIPStatus.Trying));
        }

        private void SendDialogEstablishment(SIPMessage message)
        {
            SIPMessage established = SIPMessage.ResponseTo(message, SIPMessage.SIPStatus.DialogEstablishement);
            established.To = established.To + ";tag=" + _Tag;
            Send(established);
        }

        private void SendRinging(SIPMessage message)
        {
            SIPMessage ringing = SIPMessage.ResponseTo(message, SIPMessage.SIPStatus.Ringing);
            ringing.To = ringing.To + ";tag=" + _Tag;
            Send(ringing);
        }

        private void SendOk(SIPMessage message)
        {
            Send(SIPMessage.ResponseTo(message, SIPMessage.SIPStatus.Ok));
        }

        private void SendRequestCancelled(SIPMessage message)
        {
            Send(SIPMessage.ResponseTo(message, SIPMessage.SIPStatus.RequestTerminated));
        }

        /// <summary>
        /// Answers OPTIONS with 200 OK listing the methods this client handles, and accepts only
        /// SDP bodies.
        /// </summary>
        private void SendOptions(SIPMessage message)
        {
            SIPMessage options = SIPMessage.ResponseTo(message, SIPMessage.SIPStatus.Ok);
            options.Allow = "INVITE, ACK, BYE, CANCEL, OPTIONS, MESSAGE, SUBSCRIBE, NOTIFY, INFO";
            options.Accept = "application/sdp";
            Send(options);
        }

        #endregion

    }
}
