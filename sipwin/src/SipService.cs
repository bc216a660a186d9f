/*
 * Connects the GUI's door and camera views to a SIP gateway. UpdateSettings resolves the gateway,
 * checks reachability and credentials over CGI, then replaces the call-list synchronizer and the
 * SIPClient and wires their events to the GUI and the media player. An incoming invite rings,
 * starts local video and enables the speak button; pressing it answers with an audio-and-video
 * SDP, and pressing again ends the call. Selecting a camera switches cameras by DTMF within a call
 * or otherwise sends a video-only invite. The handlers share _IsActive, _IsCamera, _LastSDP,
 * _Settings and _Address, each set by earlier events or by settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

using LanteVio.Protocols.SIP;
using LanteVio.Protocols.SDP;
using System.Threading;

namespace sipwin
{
    public class SipService : IDisposable
    {
        #region Fields
        private SIPClient _Client;
        private Media _Media;
        private SDPPacket _LastSDP;
        /// <summary>
        /// True after the user accepts a call or a camera call is accepted. The action methods read
        /// it to choose DTMF over CGI.
        /// </summary>
        private bool _IsActive;
        private string _LocalAddress;
        private Settings _Settings;
        /// <summary>
        /// True when the current call was started by GetCamera rather than received as an invite;
        /// the accept handler reads it.
        /// </summary>
        private bool _IsCamera;

        private CgiAccess _Cgi;
        private CallListSynchronizer _CallList;
        private Gui _Gui;
        /// <summary>
        /// Gateway address picked in UpdateSettings; it is the target for SIP, the unicast requests
        /// and audio.
        /// </summary>
        private IPAddress _Address;
        private UdpClient _UnicastReceiver;
        #endregion
        #region Constructor
        public SipService(Media media, Gui gui, UdpClient unicastReceiver)
        {
            _Gui = gui;
            _Client = null;
            _Media = media;
            _UnicastReceiver = unicastReceiver;

            // The button stays disabled until an invite arrives or a camera call is accepted.
            _Gui.Door.SpeakButton.IsDisabled = true;
            // _IsActive is flipped before acting, and the button's active state is then copied
            // from it.
            _Gui.Door.SpeakButton.OnButtonClick += () =>
                {
                    if (_IsActive)
                    {
                        _IsActive = false;
                        CancelCall();
                    }
                    else
                    {
                        _IsActive = true;
                        AcceptCall();
                    }
                    OnCallStatusChange(_IsActive);
                    _Gui.Door.SpeakButton.IsActive = _IsActive;
                };

            // Selecting a camera brings the door view to the front before requesting that camera.
            _Gui.Camera.OnCameraSelected += (cameraNumber) =>
            {
                _Gui.Tab.SetActiveControl(_Gui.Door);
                GetCamera(cameraNumber);
            };
        }
        #endregion

        private void OnCallStatusChange(bool active)
        {
        }

        private void OnStatusChange(SIPClient.Status status)
        {
            // InvalidLogin and any other status not listed leave the status text unchanged, but
            // every status is still logged below.
            switch (status)
            {
                case SIPClient.Status.Connecting:
                    _Gui.SetStatus(LanteVio.Localisation.Language.Translate("Verbinde mit Gateway"));
                    break;
                case SIPClient.Status.Connected:
                    _Gui.SetStatus(LanteVio.Localisation.Language.Translate("Verbunden mit Gateway"));
                    break;
                case SIPClient.Status.ConnectionTimeout:
                    _Gui.SetStatus(LanteVio.Localisation.Language.Translate("Konnte nicht mit Gateway verbinden"));
                    break;
                case SIPClient.Status.Disconnected:
                    _Gui.SetStatus(LanteVio.Localisation.Language.Translate("Verbindung mit Gateway wurde getrennt"));
                    break;
                case SIPClient.Status.TemporarilyUnavailable:
                    // Only this status also interrupts the user with a modal message box.
                    string message = LanteVio.Localisation.Language.Translate("Nicht genügend Lizenzen verfügbar");
                    _Gui.SetStatus(message);
                    MessageBox.Show(message);
                    break;
            }
            Log.Message("SIP: " + status);
        }

        /// <summary>
        /// Fixed loopback description of an H.264 stream on payload type 96, used here only as
        /// input to _Media.StartSdpMedia and not in any SIP message.
        /// </summary>
        private SDPPacket BuildLocalVideoSDP()
        {
            SDPPacket packet = new SDPPacket();
            packet.Version = "0";
            packet.SessionID = "sip 123456 654321 IN IP4 127.0.0.1";
            packet.SessionName = "Video";
            packet.ConnectionInfo = "IN IP4 127.0.0.1";
            packet.Time = "0 0";
            packet.MediaAttributes = new List<SDPPacket.MediaAttribute>();

            SDPPacket.MediaAttribute video = new SDPPacket.MediaAttribute();
            video.Attributes = new List<string>();
            video.Attributes.Add("rtpmap:96 H264/90000");
            video.Attributes.Add("fmtp:96 packetization-mode=1; sprop-parameter-sets=Z0IAHqtAoPyA,aM44gA==");
            video.MediaType = SDPPacket.MediaAttribute.Media.Video;
            video.TransportType = SDPPacket.MediaAttribute.Transport.RTP;
            video.CodecTypes = new List<int>();
            video.CodecTypes.Add(96);
            video.Port = 34394;
            packet.MediaAttributes.Add(video);

            return packet;
        }

        /// <summary>
        /// The steps run in order: DNS lookup, local IP via CGI, credential check via the camera
        /// list, then the call list and the SIP client. Any failure reports a status, shows a
        /// message and returns, leaving the earlier client, call list and _Settings in place,
        /// though _Cgi is already replaced.
        /// </summary>
        public void UpdateSettings(Settings settings)
        {
            _Cgi = new CgiAccess(settings);
            IPHostEntry entry = null;
            try
            {
				entry = Dns.GetHostEntry(settings.HostName);
			}
            catch
            {
                OnStatusChange(SIPClient.Status.ConnectionTimeout);
                Log.Message("invalid hostname");
                _Gui.Tab.SetActiveControl(_Gui.Settings);
                MessageBox.Show(LanteVio.Localisation.Language.Translate("Ungültige Gateway Adresse"));
                return;
            }
            // A lookup that succeeds but yields no addresses is handled like a failed one.
            if (entry.AddressList.Length == 0)
            {
                OnStatusChange(SIPClient.Status.ConnectionTimeout);
                Log.Message("invalid hostname");
                _Gui.Tab.SetActiveControl(_Gui.Settings);
                MessageBox.Show(LanteVio.Localisation.Language.Translate("Ungültige Gateway Adresse"));
                return;
            }

            string addresses = "";
            foreach (IPAddress address in entry.AddressList)
            {
                addresses += address.ToString() + ", ";
            }
            // Defaults to the first resolved address, but when the host name is itself an address
            // literal, the loop picks the matching entry instead.
            _Address = entry.AddressList[0];
            foreach (IPAddress address in entry.AddressList)
            {
                if (address.ToString() == settings.HostName)
                    _Address = address;
            }

            try
            {
                // This also checks that the gateway is reachable: an exception aborts with the
                // gateway-unreachable message.
                _LocalAddress = _Cgi.GetIp();
                Log.Message("detected local ip: " + _LocalAddress);
            }
            catch
            {
                OnStatusChange(SIPClient.Status.ConnectionTimeout);
                Log.Message("invalid hostname");
                _Gui.Tab.SetActiveControl(_Gui.Settings);
                MessageBox.Show(LanteVio.Localisation.Language.Translate("Gateway nicht erreichbar"));
                return;
            }

            // The user name admin is rejected before any credentials are tried against the
            // gateway.
            if (settings.UserName == "admin")
            {
                OnStatusChange(SIPClient.Status.InvalidLogin);
                MessageBox.Show(LanteVio.Localisation.Language.Translate("Üngültige Benutzerdaten"));
                return;
            }

            try
            {
                // Fetching the camera list doubles as the credential check; any exception is
                // reported as invalid login data.
                _Gui.Camera.SetCameras(new CgiAccess(settings).CameraList());
            }
            catch
            {
                OnStatusChange(SIPClient.Status.InvalidLogin);
                Log.Message("invalid userdata");
                MessageBox.Show(LanteVio.Localisation.Language.Translate("Üngültige Benutzerdaten"));
                return;
            }

			// The GUI list is cleared and the old synchronizer disposed before the new one is
			// built, so entries from the previous settings do not remain beside the new ones.
			_Gui.CallLog.Clear();
            if (_CallList != null)
                _CallList.Dispose();

			_CallList = new CallListSynchronizer(settings);
            _CallList.OnAdded += (List<CallLog> items) =>
                {
                    Console.WriteLine("OnAdded " + items.Count);
                };
            _CallList.OnRemoved += (List<CallLog> items) =>
            {
                Console.WriteLine("OnRemoved " + items.Count);
            };
            _CallList.OnChanged += (List<CallLog> items) =>
            {
                Console.WriteLine("OnChanged " + items.Count);
            };
            // The GUI handlers come after the console ones, so each change is printed first and
            // then shown.
            _CallList.OnAdded += _Gui.CallLog.Add;
            _CallList.OnRemoved += _Gui.CallLog.Remove;
            _CallList.OnChanged += _Gui.CallLog.Update;

            // Assigned only after every check has passed; the port lookups in the handlers and
            // media helpers read it.
            _Settings = settings;
            if (_Client != null)
                _Client.Dispose();
            // The old client is disposed first, so only one registration with the gateway stays
            // active. The client registers from its constructor, before the handler is attached,
            // so a registration that is already answered is reported afterwards.
            OnStatusChange(SIPClient.Status.Connecting);
            _Client = new SIPClient(new IPEndPoint(_Address, settings.GetSipPort()), settings.UserName, settings.Password, _LocalAddress);
            _Client.OnStatusChange += OnStatusChange;
            if (_Client.IsConnected)
                OnStatusChange(SIPClient.Status.Connected);

            #region Invite
            // Incoming call: stores the offer that AcceptCall requires, clears _IsCamera because
            // GetCamera did not request this call, and enables the speak button before starting
            // the ringtone and local video.
            _Client.OnInvite += (SDPPacket sdp) =>
            {
                _Gui.Tab.SetActiveControl(_Gui.Door);
                _Gui.Door.SpeakButton.IsActive = false;
                _IsCamera = false;
                _Gui.Door.SpeakButton.IsDisabled = false;

                _LastSDP = sdp;
                Log.Message("invite recieved, starting EarlyMedia");
                _Media.StartRingtone();

                // A port of 0 skips the early-media request; otherwise UnicastHelper sends a
                // request from the unicast receiver to that port on the gateway.
                int port = _Settings.GetRtpEarlyMediaPort();
                if (port != 0)
                {
                    UnicastHelper.SendUnicastResquest(_UnicastReceiver, new IPEndPoint(_Address, port));
                }

                _Media.StartSdpMedia(BuildLocalVideoSDP());

                _Gui.ShowMainForm();
            };
            #endregion

            #region End
            // Resets the button to inactive and disabled, stops the ringtone, video and audio, and
            // clears _IsActive.
            _Client.OnEnd += () =>
            {
                _Gui.Door.SpeakButton.IsActive = false;
                _Gui.Door.SpeakButton.IsDisabled = true;
                Log.Message("cancel recieved, stopping audio/video");
                _Media.StopRingtone();
                _Media.StopVideo();
                _Media.StopAudioStream();
                _IsActive = false;
                OnCallStatusChange(_IsActive);
            };
            #endregion

            #region Accept
            // For calls from GetCamera, only now is the call marked active, the button enabled and
            // video started; for answered invites, the speak button has already set _IsActive.
            _Client.OnAccept += (SDPPacket sdp) =>
                {
                    _Gui.Door.SpeakButton.IsActive = true;
                    if (_IsCamera)
                    {
                        _IsActive = true;
                        _Gui.Door.SpeakButton.IsDisabled = false;
                        _Media.StartSdpMedia(BuildLocalVideoSDP());
                    }
                    OnCallStatusChange(_IsActive);
                };
            #endregion

            #region Busy
            // Only shows a message; no call state is reset.
            _Client.OnBusy += () =>
                {
                    MessageBox.Show(LanteVio.Localisation.Language.Translate("Kamera holen nicht möglich, da bereits ein Gespräch aktiv ist"));
                };
            #endregion
        }

        #region Actions, Cancel, Accept
        /// <summary>
        /// With no client yet, nothing is sent at all. During an active call the command goes
        /// in-band as DTMF #9. Otherwise the CGI trigger runs on a thread-pool thread, so the
        /// caller returns before it finishes.
        /// </summary>
        public void OpenDoor()
        {
            if (_Client != null)
            {
                if (_IsActive)
                {
                    _Client.SendDTMF("#9");
                }
                else
                {
                    ThreadPool.QueueUserWorkItem((o) =>
                    {
						_Cgi.TriggerOpen();
					});
                }
            }
        }

        /// <summary>
        /// Same pattern as OpenDoor, with DTMF #5 or the CGI light trigger.
        /// </summary>
        public void SendLight()
        {
            if (_Client != null)
            {
                if (_IsActive)
                {
                    _Client.SendDTMF("#5");
                }
                else
                {
                    ThreadPool.QueueUserWorkItem((o) =>
                    {
						_Cgi.TriggerLight();
					});
                }
            }
        }

        /// <summary>
        /// Same pattern as OpenDoor, with DTMF #4 or the CGI S trigger.
        /// </summary>
        public void SendSKey()
        {
            if (_Client != null)
            {
                if (_IsActive)
                {
                    _Client.SendDTMF("#4");
                }
                else
                {
                    ThreadPool.QueueUserWorkItem((o) =>
                    {
						_Cgi.TriggerS();
					});
                }
            }
        }

        /// <summary>
        /// Decides by the client's own call state, not by _IsActive. Within a call, camera 3 is
        /// sent as DTMF *3; otherwise a video-only invite addressed to the camera number is sent
        /// and the video stream requested.
        /// </summary>
        public void GetCamera(int camera)
        {
            if (_Client == null)
                return;
            if (_Client.IsCallActive)
            {
                _Client.SendDTMF("*" + camera);
            }
            else
            {
                // Set before the invite so that the accept handler treats this call as a camera
                // call.
                _IsCamera = true;
                SDPPacket packet = new SDPPacket();
                packet.Version = "0";
                packet.SessionID = "sip 1247 1247 IN IP4 " + _LocalAddress;
                packet.SessionName = "Talk";
                packet.ConnectionInfo = "IN IP4 " + _LocalAddress;
                packet.Time = "0 0";
                packet.MediaAttributes = new List<SDPPacket.MediaAttribute>();
                packet.MediaAttributes.Add(CreateVideoAttribute());

                _Client.Invite(packet, camera.ToString());
                RequestVideoStreamIfNeeded();
            }
        }

        /// <summary>
        /// A non-zero configured video port gets a single zero byte from the unicast receiver's
        /// socket, so the gateway sees that socket's local port as the source; 0 skips the send.
        /// </summary>
        private void RequestVideoStreamIfNeeded()
        {
            int port = _Settings.GetRtpVideoPort();
            if (port != 0)
            {
                _UnicastReceiver.Send(new byte[1], 1, new IPEndPoint(_Address, port));
            }
        }

        /// <summary>
        /// When a static audio port is configured, the SDP port is set to -1 and the given port is
        /// not offered.
        /// </summary>
        private SDPPacket.MediaAttribute CreateAudioAttribute(int audioPort)
        {
            SDPPacket.MediaAttribute audio = new SDPPacket.MediaAttribute();
            audio.Attributes = new List<string>();
            audio.Attributes.Add("rtpmap:0 PCMU/8000");
            audio.MediaType = SDPPacket.MediaAttribute.Media.Audio;
            audio.TransportType = SDPPacket.MediaAttribute.Transport.RTP;
            audio.CodecTypes = new List<int>();
            audio.CodecTypes.Add(0);
            if (_Settings.GetRtpAudioPort() != 0)
            {
                audio.Port = -1;
            }
            else
            {
                audio.Port = audioPort;
            }

            return audio;
        }

        /// <summary>
        /// Follows the same rule as CreateAudioAttribute: -1 when a video port is configured,
        /// otherwise the fixed port.
        /// </summary>
        private SDPPacket.MediaAttribute CreateVideoAttribute()
        {
            SDPPacket.MediaAttribute video = new SDPPacket.MediaAttribute();
            video.Attributes = new List<string>();
            video.Attributes.Add("rtpmap:96 H264/90000");
            video.Attributes.Add("fmtp:96 packetization-mode=1; sprop-parameter-sets=Z0IAHqtAoPyA,aM44gA==");
            video.MediaType = SDPPacket.MediaAttribute.Media.Video;
            video.TransportType = SDPPacket.MediaAttribute.Transport.RTP;
            video.CodecTypes = new List<int>();
            video.CodecTypes.Add(96);
            if (_Settings.GetRtpVideoPort() != 0)
            {
                video.Port = -1;
            }
            else
            {
                video.Port = 9078;
            }

            return video;
        }

        /// <summary>
        /// Does nothing unless an invite has arrived, because only the invite handler sets
        /// _LastSDP. The answer offers audio and video, and the audio stream then uses one port for
        /// both ends: with no static port, the SDP says 7078 and the stream uses 7078; with static
        /// port 5000, the SDP says -1 and the stream uses 5000.
        /// </summary>
        private void AcceptCall()
        {
            if (_Client != null && _LastSDP != null)
            {
                int audioPort = 7078;
                SDPPacket packet = new SDPPacket();
                packet.Version = "0";
                packet.SessionID = "sip 1247 1247 IN IP4 " + _LocalAddress;
                packet.SessionName = "Talk";
                packet.ConnectionInfo = "IN IP4 " + _LocalAddress;
                packet.Time = "0 0";
                packet.MediaAttributes = new List<SDPPacket.MediaAttribute>();
                packet.MediaAttributes.Add(CreateAudioAttribute(audioPort));
                packet.MediaAttributes.Add(CreateVideoAttribute());

                _Client.AcceptCall(packet);

                // audioPort is overwritten only after the answer is sent, so the SDP keeps the
                // default or -1 while the local stream uses the static port.
                int staticAudioPort = _Settings.GetRtpAudioPort();
                if (staticAudioPort != 0)
                {
                    audioPort = staticAudioPort;
                }
                RequestVideoStreamIfNeeded();
                _Media.StartAudioStream(_Address, audioPort, _LocalAddress, audioPort);
            }
        }

        /// <summary>
        /// Disables the button and stops video before ending the call; _IsActive is not changed
        /// here.
        /// </summary>
        public void CancelCall()
        {
            if (_Client != null)
            {
                _Gui.Door.SpeakButton.IsDisabled = true;
                _Media.StopVideo();
                _Client.EndCall();
            }
        }
        #endregion

        /// <summary>
        /// Ends any call, blocks the calling thread for one second, then disposes the client and
        /// the call list.
        /// </summary>
        public void Dispose()
        {
            CancelCall();
			Thread.Sleep(1000);
            if (_Client != null)
                _Client.Dispose();
            if (_CallList != null)
                _CallList.Dispose();
        }
    }
}
