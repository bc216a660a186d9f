// Gateway: a stand-in for the door-intercom gateway that sipwin talks to, for trying
// sipwin and for its tests on one machine. It is not the device: it answers only what sipwin's
// CgiAccess, CallListSynchronizer and SIPClient ask for, on 127.0.0.1.
//
//   mono Gateway.exe USER PASSWORD [HTTP_PORT=80] [SIP_PORT=5060] [CAMERAS=1,2]
//
// HTTP (Basic auth on every user/*.cgi, wrong credentials get 401):
//   ip_get.cgi                 the caller's address (no credentials needed: sipwin asks it first)
//   user/camera_list.cgi       "has_cameraN|1" for each camera given on the command line
//   user/call_log_list.cgi     "id|door|Ddd Mmm dd HH:mm:ss UTC yyyy|imageUrl|videoUrl|STATE" for the
//                              call log it keeps (three entries at start, one more per door call);
//                              the URLs are http://<host it was asked by>/call_log/<id>.png (no port)
//   call_log/<id>.png          the entry's preview, a flat-coloured 64x64 PNG made at run time; served
//                              without credentials because sipwin hands the URL to VLC. An entry "with
//                              video" names call_log/<id>.avi, which serves the same still image.
//   user/call_log_del.cgi?id=, user/call_log_del_all.cgi, user/call_log_update.cgi?id=&status=
//                              change the call log
//   user/trigger_open.cgi, trigger_light.cgi, trigger_s.cgi   print what was triggered
// SIP over UDP (every message in and out is printed):
//   REGISTER  401 with a digest challenge (hex nonce), 200 when the MD5 digest matches, else 401 again
//   INVITE    a camera view: 100 then 200 with an SDP (486 Busy Here while a door call is going on)
//   INFO      200, prints the DTMF digit; BYE, CANCEL, OPTIONS 200; ACK is only printed
// Console commands: call (door call: INVITE with SDP to the registered client), bye, cancel,
// list (print the call log), quit.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LanteVio;
using LanteVio.Protocols.SDP;
using LanteVio.Protocols.SIP;

namespace Stubs
{
	public class Gateway : IDisposable
	{
		public class Entry
		{
			public int ID;
			public int Door;
			public DateTime Time;
			public bool HasVideo;
			public string State;
		}

		private string _UserName;
		private string _Password;
		private int[] _Cameras;
		private TcpListener _Http;
		private UdpClient _Sip;
		private UdpClient _Audio;
		private bool _ShouldRun = true;
		private object _Lock = new object();
		private List<string> _Lines = new List<string>();
		private List<Entry> _CallLog = new List<Entry>();
		private int _NextID = 1;
		private SIPGenerator _Generator = new SIPGenerator();
		private HashSet<string> _Nonces = new HashSet<string>();
		private IPEndPoint _Client;
		private SIPMessage _Invite;
		private string _InviteTo;
		private IPEndPoint _ClientAudio;
		private bool _CallActive;
		private int _CSeq = 20;

		public Gateway(string userName, string password, int httpPort, int sipPort, int[] cameras)
		{
			_UserName = userName;
			_Password = password;
			_Cameras = cameras;
			_Http = new TcpListener(IPAddress.Loopback, httpPort);
			_Http.Start();
			_Sip = new UdpClient(new IPEndPoint(IPAddress.Loopback, sipPort));
			_Audio = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
			DateTime now = DateTime.UtcNow;
			AddEntry(1, now.AddHours(-26), false, "VIEWED");
			AddEntry(2, now.AddHours(-3), true, "OK");
			AddEntry(1, now.AddMinutes(-20), false, "OK");
			new Thread(HttpRun) { IsBackground = true, Name = "Gateway HTTP" }.Start();
			new Thread(SipRun) { IsBackground = true, Name = "Gateway SIP" }.Start();
			Print("gateway: HTTP on 127.0.0.1:" + HttpPort + ", SIP on 127.0.0.1:" + SipPort + ", user " + userName + ", cameras " + string.Join(",", cameras));
		}

		public int HttpPort { get { return ((IPEndPoint)_Http.LocalEndpoint).Port; } }
		public int SipPort { get { return ((IPEndPoint)_Sip.Client.LocalEndPoint).Port; } }
		public bool IsRegistered { get { lock (_Lock) return _Client != null; } }
		public bool IsCallActive { get { lock (_Lock) return _CallActive; } }
		public List<Entry> CallLog { get { lock (_Lock) return _CallLog.ToList(); } }

		/// <summary>Waits until a printed line contains text (after skipping the first 'from' lines).</summary>
		public bool WaitFor(string text, int milliseconds, int from = 0)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			lock (_Lines)
			{
				while (_Lines.Skip(from).All(line => !line.Contains(text)))
				{
					TimeSpan left = end - DateTime.Now;
					if (left <= TimeSpan.Zero || !Monitor.Wait(_Lines, left))
						return _Lines.Skip(from).Any(line => line.Contains(text));
				}
				return true;
			}
		}

		public int LineCount { get { lock (_Lines) return _Lines.Count; } }

		public string[] LinesFrom(int from) { lock (_Lines) return _Lines.Skip(from).ToArray(); }

		private void Print(string line)
		{
			Console.WriteLine(line);
			lock (_Lines)
			{
				_Lines.Add(line);
				Monitor.PulseAll(_Lines);
			}
		}

		private Entry AddEntry(int door, DateTime time, bool hasVideo, string state)
		{
			lock (_Lock)
			{
				Entry entry = new Entry { ID = _NextID++, Door = door, Time = time, HasVideo = hasVideo, State = state };
				_CallLog.Add(entry);
				return entry;
			}
		}

		#region HTTP
		private void HttpRun()
		{
			while (_ShouldRun)
			{
				try
				{
					TcpClient client = _Http.AcceptTcpClient();
					ThreadPool.QueueUserWorkItem(o => Serve(client));
				}
				catch (Exception ex)
				{
					if (_ShouldRun) Print("HTTP error: " + ex.Message);
				}
			}
		}

		private void Serve(TcpClient client)
		{
			using (client)
			{
				try
				{
					NetworkStream stream = client.GetStream();
					StreamReader reader = new StreamReader(stream, Encoding.ASCII);
					string requestLine = reader.ReadLine();
					if (requestLine == null)
						return;
					Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
					string line;
					while (!string.IsNullOrEmpty(line = reader.ReadLine()))
					{
						int colon = line.IndexOf(':');
						if (colon > 0)
							headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
					}
					string target = requestLine.Split(' ')[1];
					string path = target.Split('?')[0].TrimStart('/');
					Dictionary<string, string> query = new Dictionary<string, string>();
					if (target.Contains("?"))
						foreach (string pair in target.Substring(target.IndexOf('?') + 1).Split('&'))
						{
							string[] kv = pair.Split('=');
							query[kv[0]] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
						}
					string host = headers.ContainsKey("Host") ? headers["Host"].Split(':')[0] : "127.0.0.1";
					string remote = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
					Print("HTTP " + requestLine + " from " + remote);

					int status = 200;
					string contentType = "text/plain";
					byte[] body;
					if (path.StartsWith("user/") && !Authorized(headers))
					{
						status = 401;
						body = Encoding.ASCII.GetBytes("401 Unauthorized\n");
					}
					else
						body = Answer(path, query, host, remote, ref status, ref contentType);
					Print("HTTP " + status + " " + (contentType == "text/plain" ? Encoding.UTF8.GetString(body).TrimEnd('\n').Replace("\n", "\n     ") : contentType + ", " + body.Length + " bytes"));

					string head = "HTTP/1.1 " + status + " " + (status == 200 ? "OK" : status == 401 ? "Unauthorized" : "Not Found") + "\r\n"
						+ (status == 401 ? "WWW-Authenticate: Basic realm=\"gateway\"\r\n" : "")
						+ "Content-Type: " + contentType + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
					byte[] headBytes = Encoding.ASCII.GetBytes(head);
					stream.Write(headBytes, 0, headBytes.Length);
					stream.Write(body, 0, body.Length);
					stream.Flush();
				}
				catch (Exception ex)
				{
					Print("HTTP error: " + ex.Message);
				}
			}
		}

		private bool Authorized(Dictionary<string, string> headers)
		{
			string value;
			if (!headers.TryGetValue("Authorization", out value) || !value.StartsWith("Basic "))
				return false;
			try
			{
				return Encoding.UTF8.GetString(Convert.FromBase64String(value.Substring(6).Trim())) == _UserName + ":" + _Password;
			}
			catch (FormatException)
			{
				return false;
			}
		}

		private byte[] Answer(string path, Dictionary<string, string> query, string host, string remote, ref int status, ref string contentType)
		{
			StringBuilder text = new StringBuilder();
			int id;
			lock (_Lock)
			{
				switch (path)
				{
					case "ip_get.cgi":
						text.Append(remote + "\n");
						break;
					case "user/camera_list.cgi":
						foreach (int camera in _Cameras)
							text.Append("has_camera" + camera + "|1\n");
						break;
					case "user/call_log_list.cgi":
						foreach (Entry entry in _CallLog)
							text.Append(entry.ID + "|" + entry.Door + "|"
								+ entry.Time.ToString("ddd MMM dd HH:mm:ss 'UTC' yyyy", CultureInfo.InvariantCulture) + "|"
								+ "http://" + host + "/call_log/" + entry.ID + ".png|"
								+ (entry.HasVideo ? "http://" + host + "/call_log/" + entry.ID + ".avi" : "") + "|" + entry.State + "\n");
						break;
					case "user/call_log_del.cgi":
						if (query.ContainsKey("id") && int.TryParse(query["id"], out id))
							text.Append(_CallLog.RemoveAll(e => e.ID == id) > 0 ? "OK\n" : "ERROR\n");
						break;
					case "user/call_log_del_all.cgi":
						_CallLog.Clear();
						text.Append("OK\n");
						break;
					case "user/call_log_update.cgi":
						Entry found = null;
						if (query.ContainsKey("id") && int.TryParse(query["id"], out id))
							found = _CallLog.Find(e => e.ID == id);
						if (found != null && query.ContainsKey("status"))
							found.State = query["status"];
						text.Append(found != null ? "OK\n" : "ERROR\n");
						break;
					case "user/trigger_open.cgi":
					case "user/trigger_light.cgi":
					case "user/trigger_s.cgi":
						string what = path.Substring("user/trigger_".Length).Replace(".cgi", "");
						Print("TRIGGER " + what);
						text.Append("OK\n");
						break;
					default:
						string file = Path.GetFileNameWithoutExtension(path);
						if (path.StartsWith("call_log/") && int.TryParse(file, out id) && _CallLog.Exists(e => e.ID == id))
						{
							contentType = "image/png";
							return Preview(id);
						}
						status = 404;
						text.Append("404 Not Found\n");
						break;
				}
			}
			return Encoding.UTF8.GetBytes(text.ToString());
		}

		private static byte[] Preview(int id)
		{
			Color[] colors = { Color.SteelBlue, Color.IndianRed, Color.SeaGreen, Color.Goldenrod, Color.MediumPurple };
			using (Bitmap bitmap = new Bitmap(64, 64))
			using (Graphics graphics = Graphics.FromImage(bitmap))
			using (MemoryStream stream = new MemoryStream())
			{
				graphics.Clear(colors[id % colors.Length]);
				bitmap.Save(stream, ImageFormat.Png);
				return stream.ToArray();
			}
		}
		#endregion

		#region SIP
		private void SipRun()
		{
			IPEndPoint from = null;
			while (_ShouldRun)
			{
				try
				{
					byte[] data = _Sip.Receive(ref from);
					string text = Encoding.UTF8.GetString(data);
					Print("SIP < " + from + "\n" + text);
					SIPMessage message = SIPMessage.FromData(data);
					if (message != null)
						lock (_Lock)
							OnMessage(from, message);
				}
				catch (Exception ex)
				{
					if (_ShouldRun) Print("SIP error: " + ex.Message);
				}
			}
		}

		private void Send(IPEndPoint to, SIPMessage message)
		{
			byte[] data = message.ToData();
			Print("SIP > " + to + "\n" + message);
			_Sip.Send(data, data.Length, to);
		}

		private string LocalAddress { get { return ((IPEndPoint)_Sip.Client.LocalEndPoint).Address.ToString(); } }

		private void OnMessage(IPEndPoint from, SIPMessage message)
		{
			switch (message.Command)
			{
				case SIPMessage.SIPCommand.Register:
					OnRegister(from, message);
					break;
				case SIPMessage.SIPCommand.Invite:
					if (_Invite != null)
					{
						Send(from, SIPMessage.ResponseTo(message, SIPMessage.SIPStatus.BusyHere));
						break;
					}
					Print("camera view " + message.To.Split(':', '@')[1]);
					Send(from, SIPMessage.ResponseTo(message, SIPMessage.SIPStatus.Trying));
					SIPMessage ok = SIPMessage.ResponseTo(message, SIPMessage.SIPStatus.Ok);
					ok.To = ok.To + ";tag=" + _Generator.CreateTag();
					ok.Contact = "<sip:gateway@" + LocalAddress + ":" + SipPort + ">";
					ok.SetSDPBody(BuildSDP(false));
					Send(from, ok);
					break;
				case SIPMessage.SIPCommand.Info:
					Send(from, SIPMessage.ResponseTo(message, SIPMessage.SIPStatus.Ok));
					if (message.Body != null && message.Body.StartsWith("Signal="))
						Print("DTMF " + message.Body.Substring(7).Split('\r', '\n')[0]);
					break;
				case SIPMessage.SIPCommand.Bye:
					// Any BYE gets 200, even one that matches no camera view or door call; under
					// RFC 3261 a BYE outside any dialog is answered with 481.
					Send(from, SIPMessage.ResponseTo(message, SIPMessage.SIPStatus.Ok));
					if (_Invite != null && message.CallID == _Invite.CallID)
					{
						Print("door call ended by the client");
						EndCall();
					}
					else
						Print("camera view ended by the client");
					break;
				case SIPMessage.SIPCommand.Cancel:
				case SIPMessage.SIPCommand.Options:
					Send(from, SIPMessage.ResponseTo(message, SIPMessage.SIPStatus.Ok));
					break;
				case SIPMessage.SIPCommand.Invalid:
					OnResponse(from, message);
					break;
			}
		}

		private void OnRegister(IPEndPoint from, SIPMessage message)
		{
			SIPAuthenticate given = message.Authorization;
			if (given != null && given.Nonce != null && _Nonces.Contains(given.Nonce) && given.UserName == _UserName)
			{
				SIPAuthenticate challenge = new SIPAuthenticate { Realm = given.Realm, Nonce = given.Nonce };
				string expected = challenge.Authentificate(_UserName, _Password, given.Uri, "REGISTER").Response;
				if (expected == given.Response)
				{
					SIPMessage ok = SIPMessage.ResponseTo(message, SIPMessage.SIPStatus.Ok);
					ok.Expires = message.Expires;
					ok.Contact = message.Contact;
					Send(from, ok);
					_Client = message.Expires == "0" ? null : from;
					Print(_Client != null ? "registered " + from : "unregistered " + from);
					return;
				}
				Print("digest does not match");
			}
			byte[] bytes = new byte[16];
			new Random().NextBytes(bytes);
			string nonce = string.Concat(bytes.Select(b => b.ToString("x2")));
			_Nonces.Add(nonce);
			SIPMessage unauthorized = SIPMessage.ResponseTo(message, SIPMessage.SIPStatus.Unauthorized);
			unauthorized.WWWAuthenticateRaw = "Digest realm=\"gateway\", nonce=\"" + nonce + "\", algorithm=MD5";
			Send(from, unauthorized);
		}

		private void OnResponse(IPEndPoint from, SIPMessage message)
		{
			if (_Invite == null || message.CallID != _Invite.CallID || !message.IsResponseTo(SIPMessage.SIPCommand.Invite))
				return;
			int status = (int)message.Status;
			if (status < 200)
			{
				if (message.To != null && message.To.Contains("tag="))
					_InviteTo = message.To;
				return;
			}
			SIPMessage ack = NewRequest(SIPMessage.SIPCommand.Ack, int.Parse(_Invite.CSeq.Split(' ')[0]));
			if (status == 200)
			{
				_InviteTo = message.To;
				ack.To = _InviteTo;
				Send(from, ack);
				_CallActive = true;
				SDPPacket answer = SDPPacket.Parse(message.Body);
				SDPPacket.MediaAttribute audio = answer.MediaAttributes.Find(m => m.MediaType == SDPPacket.MediaAttribute.Media.Audio);
				Print("door call accepted, client audio port " + (audio != null ? audio.Port.ToString() : "none"));
				if (audio != null && audio.Port > 0)
				{
					_ClientAudio = new IPEndPoint(from.Address, audio.Port);
					new Thread(SendTone) { IsBackground = true, Name = "Gateway audio" }.Start();
				}
			}
			else
			{
				Send(from, ack);
				Print("door call ended: " + status + (status == 487 ? " Request Terminated to " + message.CSeq : ""));
				EndCall();
			}
		}

		private void EndCall()
		{
			_Invite = null;
			_InviteTo = null;
			_CallActive = false;
			_ClientAudio = null;
		}

		/// <summary>Sends a 425 Hz PCMU tone to the client's audio port while the door call lasts.</summary>
		private void SendTone()
		{
			byte[] packet = new byte[12 + 160];
			packet[0] = 0x80;
			int sample = 0;
			// The sequence number and timestamp start at 0, and the SSRC is fixed by byte 11,
			// whereas RFC 3550 asks for random starting values and a random SSRC.
			for (ushort sequence = 0; ; sequence++)
			{
				IPEndPoint to;
				lock (_Lock) to = _ClientAudio;
				if (to == null || !_ShouldRun)
					return;
				packet[2] = (byte)(sequence >> 8);
				packet[3] = (byte)sequence;
				uint time = (uint)sequence * 160;
				packet[4] = (byte)(time >> 24); packet[5] = (byte)(time >> 16); packet[6] = (byte)(time >> 8); packet[7] = (byte)time;
				packet[11] = 0x42;
				for (int i = 0; i < 160; i++, sample++)
					packet[12 + i] = LanteVio.Protocols.RTP.ULaw.Encode((short)(6000 * Math.Sin(2 * Math.PI * 425 * sample / 8000.0)));
				try { _Audio.Send(packet, packet.Length, to); } catch (SocketException) { }
				Thread.Sleep(20);
			}
		}

		private SDPPacket BuildSDP(bool withAudio)
		{
			SDPPacket sdp = new SDPPacket();
			sdp.Version = "0";
			sdp.SessionID = "gateway 1 1 IN IP4 " + LocalAddress;
			sdp.SessionName = withAudio ? "Door call" : "Camera";
			sdp.ConnectionInfo = "IN IP4 " + LocalAddress;
			sdp.Time = "0 0";
			if (withAudio)
				sdp.MediaAttributes.Add(new SDPPacket.MediaAttribute { MediaType = SDPPacket.MediaAttribute.Media.Audio, Port = ((IPEndPoint)_Audio.Client.LocalEndPoint).Port,
					TransportType = SDPPacket.MediaAttribute.Transport.RTP, CodecTypes = new List<int> { 0 }, Attributes = new List<string> { "rtpmap:0 PCMU/8000" } });
			// The video port is only announced in the SDP; this stub never sends any video to it.
			sdp.MediaAttributes.Add(new SDPPacket.MediaAttribute { MediaType = SDPPacket.MediaAttribute.Media.Video, Port = 9078,
				TransportType = SDPPacket.MediaAttribute.Transport.RTP, CodecTypes = new List<int> { 96 }, Attributes = new List<string> { "rtpmap:96 H264/90000" } });
			return sdp;
		}

		private SIPMessage NewRequest(SIPMessage.SIPCommand command, int cseq)
		{
			SIPMessage message = new SIPMessage();
			message.SetCommand(command, _Invite.Uri);
			// The ACK reuses the INVITE's Via, and so its branch, even after a 200; RFC 3261 makes
			// the ACK for a 2xx a separate transaction with a new branch.
			message.Via = command == SIPMessage.SIPCommand.Cancel || command == SIPMessage.SIPCommand.Ack ? _Invite.Via
				: "SIP/2.0/UDP " + LocalAddress + ":" + SipPort + ";rport;branch=" + _Generator.CreateBranch();
			message.From = _Invite.From;
			message.To = command == SIPMessage.SIPCommand.Cancel ? _Invite.To : _InviteTo ?? _Invite.To;
			message.CallID = _Invite.CallID;
			message.CSeq = cseq + " " + SIPMessage.SIPCommandToString(command);
			message.MaxForwards = "70";
			return message;
		}
		#endregion

		#region Commands
		/// <summary>Runs one console command and returns what it did.</summary>
		public string Execute(string command)
		{
			lock (_Lock)
			{
				switch (command.Trim())
				{
					case "call":
						if (_Client == null)
							return "no client registered";
						if (_Invite != null)
							return "a door call is already going on";
						_Invite = new SIPMessage();
						_Invite.SetCommand(SIPMessage.SIPCommand.Invite, "sip:" + _UserName + "@" + _Client.Address + ":" + _Client.Port);
						_Invite.Via = "SIP/2.0/UDP " + LocalAddress + ":" + SipPort + ";rport;branch=" + _Generator.CreateBranch();
						_Invite.MaxForwards = "70";
						_Invite.From = "<sip:door1@" + LocalAddress + ">;tag=" + _Generator.CreateTag();
						_Invite.To = "<sip:" + _UserName + "@" + _Client.Address + ">";
						_Invite.CallID = _Generator.CreateCallID();
						_Invite.CSeq = (_CSeq += 2) + " INVITE";
						_Invite.Contact = "<sip:door1@" + LocalAddress + ":" + SipPort + ">";
						_Invite.SetSDPBody(BuildSDP(true));
						AddEntry(1, DateTime.UtcNow, false, "OK");
						Send(_Client, _Invite);
						return "door call sent";
					case "bye":
						if (_Invite == null)
							return "no door call";
						Send(_Client, NewRequest(SIPMessage.SIPCommand.Bye, ++_CSeq));
						EndCall();
						return "BYE sent";
					case "cancel":
						if (_Invite == null)
							return "no door call";
						Send(_Client, NewRequest(SIPMessage.SIPCommand.Cancel, int.Parse(_Invite.CSeq.Split(' ')[0])));
						return "CANCEL sent";
					case "list":
						return string.Join("\n", _CallLog.Select(e => e.ID + " door " + e.Door + " " + e.Time.ToString("u") + " " + e.State + (e.HasVideo ? " video" : "")));
					default:
						return "commands: call, bye, cancel, list, quit";
				}
			}
		}

		public void Dispose()
		{
			_ShouldRun = false;
			_Http.Stop();
			_Sip.Close();
			_Audio.Close();
		}

		public static void Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("usage: mono Gateway.exe USER PASSWORD [HTTP_PORT=80] [SIP_PORT=5060] [CAMERAS=1,2]");
				return;
			}
			int[] cameras = (args.Length > 4 ? args[4] : "1,2").Split(',').Select(int.Parse).ToArray();
			using (Gateway gateway = new Gateway(args[0], args[1], args.Length > 2 ? int.Parse(args[2]) : 80, args.Length > 3 ? int.Parse(args[3]) : 5060, cameras))
			{
				Console.WriteLine(gateway.Execute("help"));
				string line;
				while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
				{
					if (line.Trim() != "")
						gateway.Print(gateway.Execute(line));
				}
				// Without a console (stdin at its end) it serves until it is killed.
				if (line == null)
					Thread.Sleep(Timeout.Infinite);
			}
		}
		#endregion
	}
}
