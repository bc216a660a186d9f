using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using LanteVio.Protocols.SDP;

namespace LanteVio.Protocols.SIP
{
	#region SIP Message Class
	
	/// <summary>
	/// Represents a SIP message.
	/// </summary>
	public class SIPMessage
	{
		public const string StackUserAgent = "Linphone/3.5.2 (eXosip2/3.6.0)";
		public const string ContentTypeSDP = "application/sdp";
		public const string ContentTypeDTMF = "application/dtmf-relay";
		
		#region SIP Command enum
		
		/// <summary>
		/// Represents all the possible SIP commands.
		/// </summary>
		public enum SIPCommand
		{
			/// <summary>
			/// The command was either not recognized or not specified.
			/// </summary>
			Invalid,
			
			/// <summary>
			/// The SIP INVITE command.
			/// </summary>
			Invite,
			
			/// <summary>
			/// The SIP ACK command.
			/// </summary>
			Ack,
			
			/// <summary>
			/// The SIP BYE command.
			/// </summary>
			Bye,
			
			/// <summary>
			/// The SIP CANCEL command.
			/// </summary>
			Cancel,
			
			/// <summary>
			/// The SIP OPTIONS command.
			/// </summary>
			Options,
			
			/// <summary>
			/// The SIP MESSAGE command.
			/// </summary>
			Message,
			
			/// <summary>
			/// The SIP SUBSCRIBE command.
			/// </summary>
			Subscribe,
			
			/// <summary>
			/// The SIP NOTIFY command.
			/// </summary>
			Notify,
			
			/// <summary>
			/// The SIP INFO command.
			/// </summary>
			Info,
			
			/// <summary>
			/// The SIP REGISTER command.
			/// </summary>
			Register
		}
		
		#endregion
		
		#region SIP Status enum
		
		public enum SIPStatus
		{
			Invalid = 0,
			
			Trying = 100,
			DialogEstablishement = 101,
			Ringing = 180,
			
			Ok = 200,
			
			BadRequest = 400,
			Unauthorized = 401,
			
			UnsupportedMediaType = 415,
			
			TemporarilyUnavailable = 480,
			CallLegTransactionDoesNotExist = 481,
			BusyHere = 486,
			RequestTerminated = 487,
			
			ServerInternalError = 500,
			NotImplemented = 501,
			
			Declined = 603
		}
		
		#endregion
		
		#region Main Captured Strings
		
		private static string NL = "\r\n";

		private class PropertyAccess
		{
			public delegate string GetValueDelegate(SIPMessage message);
			public delegate void SetValueDelegate(SIPMessage message, string value);
			
			public GetValueDelegate GetValue { get; set; }
			public SetValueDelegate SetValue { get; set; }
		}

		/// <summary>
		/// This table drives both parsing and writing: a header is only read or emitted if it has
		/// an entry here. ToString writes headers in the order they are enumerated from this table.
		/// </summary>
		private static Dictionary<string, PropertyAccess> _PropertyAccess = new Dictionary<string, PropertyAccess>() {
			{ "Via", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.Via; },
					SetValue = (SIPMessage message, string value) => { message.Via = value; } } },
			{ "Max-Forwards", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.MaxForwards; },
					SetValue = (SIPMessage message, string value) => { message.MaxForwards = value; } } },
			{ "From", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.From; },
					SetValue = (SIPMessage message, string value) => { message.From = value; } } },
			{ "To", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.To; },
					SetValue = (SIPMessage message, string value) => { message.To = value; } } },
			{ "Call-ID", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.CallID; },
					SetValue = (SIPMessage message, string value) => { message.CallID = value; } } },
			{ "CSeq", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.CSeq; },
					SetValue = (SIPMessage message, string value) => { message.CSeq = value; } } },
			{ "User-Agent", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.UserAgent; },
					SetValue = (SIPMessage message, string value) => { message.UserAgent = value; } } },
			{ "Server", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.Server; },
					SetValue = (SIPMessage message, string value) => { message.Server = value; } } },
			{ "Contact", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.Contact; },
					SetValue = (SIPMessage message, string value) => { message.Contact = value; } } },
			{ "Expires", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.Expires; },
					SetValue = (SIPMessage message, string value) => { message.Expires = value; } } },
			{ "Allow", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.Allow; },
					SetValue = (SIPMessage message, string value) => { message.Allow = value; } } },
			{ "Supported", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.Supported; },
					SetValue = (SIPMessage message, string value) => { message.Supported = value; } } },
			{ "Require", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.Require; },
					SetValue = (SIPMessage message, string value) => { message.Require = value; } } },
			{ "Content", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.Content; },
					SetValue = (SIPMessage message, string value) => { message.Content = value; } } },
			{ "Date", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.Date; },
					SetValue = (SIPMessage message, string value) => { message.Date = value; } } },
			{ "Content-Length", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.ContentLengthRaw; },
					SetValue = (SIPMessage message, string value) => { message.ContentLengthRaw = value; } } },
			{ "Session-Expires", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.SessionExpires; },
					SetValue = (SIPMessage message, string value) => { message.SessionExpires = value; } } },
			{ "Min-SE", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.MinSE; },
					SetValue = (SIPMessage message, string value) => { message.MinSE = value; } } },
			{ "Content-Type", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.ContentType; },
					SetValue = (SIPMessage message, string value) => { message.ContentType = value; } } },
			{ "WWW-Authenticate", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.WWWAuthenticateRaw; },
					SetValue = (SIPMessage message, string value) => { message.WWWAuthenticateRaw = value; } } },
			{ "Authorization", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.AuthorizationRaw; },
					SetValue = (SIPMessage message, string value) => { message.AuthorizationRaw = value; } } },
			{ "Accept", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.Accept; },
					SetValue = (SIPMessage message, string value) => { message.Accept = value; } } },
			{ "Subject", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.Subject; },
					SetValue = (SIPMessage message, string value) => { message.Subject = value; } } },
			{ "Event", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.Event; },
					SetValue = (SIPMessage message, string value) => { message.Event = value; } } },
			{ "Allow-Events", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.AllowEvents; },
					SetValue = (SIPMessage message, string value) => { message.AllowEvents = value; } } },
			{ "Retry-After", new PropertyAccess() {
					GetValue = (SIPMessage message) => { return message.RetryAfter; },
					SetValue = (SIPMessage message, string value) => { message.RetryAfter = value; } } },
		};
		
		/// <summary>
		/// The first line of the SIP message, contains the command type.
		/// </summary>
		public string CommandRaw { get; set; }
		
		public string Via { get; set; }
		
		public string MaxForwards { get; set; }
		
		public string From { get; set; }
		
		/// <summary>
		/// The destination of this SIP message.
		/// </summary>
		public string To { get; set; }
		
		public string CallID { get; set; }
		
		public string Event { get; set; }
		
		public string AllowEvents { get; set; }
		
		public string CSeq { get; set; }
		
		public string UserAgent { get; set; }
		
		public string Server { get; set; }

		public string Contact { get; set; }
		
		public string Expires { get; set; }
		
		/// <summary>
		/// Informs the recieving client of the methods that are allowed in
		/// this SIP message.
		/// </summary>
		public string Allow { get; set; }
		
		public string Accept { get; set; }
		
		/// <summary>
		/// Informs the recieving client of the methods that are supported.
		/// </summary>		
		public string Supported { get; set; }
		
		public string Content { get; set; }
		
		public string Date { get; set; }
		
		/// <summary>
		/// Informs the server of the methods that are required in order to
		/// process the SIP message.
		/// </summary>
		public string Require { get; set; }
		
		public string SessionExpires { get; set; }
		
		/// <summary>
		/// The length of the SIP Body.
		/// </summary>
		public string ContentLengthRaw { get; set; }
		
		public string MinSE { get; set; }
		
		/// <summary>
		/// The MIME content type of the SIP body.
		/// </summary>
		public string ContentType { get; set; }
		
		public string WWWAuthenticateRaw { get; set; }
		
		public string AuthorizationRaw { get; set; }
		
		public string RetryAfter { get; set; }
		
		public string Subject { get; set; }
		
		/// <summary>
		/// The body of the SIP message.
		/// </summary>
		public string Body { get; set; }
		
		#endregion
		
		#region Derived Values
		
		public bool IsContinuation {
			// A message whose first line has not yet been set reports true here.
			get { return CommandRaw == null; }
		}
		
		/// <summary>
		/// The authentication digest the server wants the client to compute.
		/// </summary>
		public SIPAuthenticate WWWAuthenticate {
			get {
				if(string.IsNullOrEmpty(WWWAuthenticateRaw))
					return null;
				
				// Parsed again on every read, so changes to the returned object are not kept
				// unless assigned back.
				return SIPAuthenticate.Parse(WWWAuthenticateRaw);
			}
			set {
				WWWAuthenticateRaw = (value != null ? value.ToString() : null);
			}
		}
		
		/// <summary>
		/// The authentication digest the client has calculated.
		/// </summary>
		public SIPAuthenticate Authorization {
			get {
				if(string.IsNullOrEmpty(AuthorizationRaw))
					return null;
				
				return SIPAuthenticate.Parse(AuthorizationRaw);
			}
			set {
				AuthorizationRaw = (value != null ? value.ToString() : null);
			}
		}
	
		/// <summary>
		/// Length of the SIP body.
		/// </summary>
		public int ContentLength {
			get {
				if(string.IsNullOrEmpty(ContentLengthRaw))
					return 0;
				
				// Throws for non-numeric text rather than returning 0.
				return int.Parse(ContentLengthRaw);
			}
			set {
				ContentLengthRaw = value.ToString();
			}
		}
		
		/// <summary>
		/// The uri of this command.
		/// Will return null if Header is not a command.
		/// </summary>
		public string Uri {
			get {
				// A line starting with "SIP" is a status line, which has no URI; all three derived
				// values throw if CommandRaw is null.
				if(CommandRaw.StartsWith("SIP"))
					return null;
				
				string[] split = CommandRaw.Split(' ');
				
				// A request line needs method, URI and version, e.g. "INVITE sip:x SIP/2.0" splits
				// into three parts.
				if(split.Length > 2)
					return split[1];
				return null;
			}
		}
		
		/// <summary>
		/// The command of this command.
		/// Will return Invalid if Header is not a command.
		/// </summary>
		public SIPCommand Command {
			get {
				if(CommandRaw.StartsWith("SIP"))
					return SIPCommand.Invalid;
				
				string[] split = CommandRaw.Split(' ');
				
				if(split.Length > 0)
					return ParseSIPCommand(split[0]);
				return SIPCommand.Invalid;
			}
		}
		
		public SIPStatus Status {
			get {
				if(!CommandRaw.StartsWith("SIP"))
					return SIPStatus.Invalid;
				
				string[] split = CommandRaw.Split(' ');
				
				int status;
				// Any numeric code is cast even if it has no enum member, so an unknown code such
				// as 302 comes back as an unnamed SIPStatus value.
				if(split.Length >= 2 && int.TryParse(split[1], out status))
					return (SIPStatus)status;
				
				return SIPStatus.Invalid;
			}
			set {
				// Builds a status line, e.g. Ok gives "SIP/2.0 200 OK". Statuses without text
				// below, such as Invalid or an unnamed code, throw.
				CommandRaw = string.Format("SIP/2.0 {0} {1}", (int)value, SIPStatusToString(value));
			}
		}
		
		public bool IsResponseTo(SIPCommand cmd)
		{
			// A substring match, so a CSeq such as "1 INVITE" matches Invite; throws if CSeq is
			// null.
			return CSeq.Contains(SIPCommandToString(cmd));
		}
		
		#endregion
		
		#region Methods
		
		public static string SIPCommandToString(SIPCommand command)
		{
			switch(command)
			{
				case SIPCommand.Invite:
					return "INVITE";
				case SIPCommand.Ack:
					return "ACK";
				case SIPCommand.Bye:
					return "BYE";
				case SIPCommand.Cancel:
					return "CANCEL";
				case SIPCommand.Options:
					return "OPTIONS";
				case SIPCommand.Message:
					return "MESSAGE";
				case SIPCommand.Subscribe:
					return "SUBSCRIBE";
				case SIPCommand.Notify:
					return "NOTIFY";
				case SIPCommand.Info:
					return "INFO";
				case SIPCommand.Register:
					return "REGISTER";
				default:
					// Invalid has no wire name.
					throw new ArgumentOutOfRangeException("command");
			}
		}
		
		public static SIPCommand ParseSIPCommand(string command)
		{
			switch(command)
			{
				case "INVITE":
					return SIPCommand.Invite;
				case "ACK":
					return SIPCommand.Ack;
				case "BYE":
					return SIPCommand.Bye;
				case "CANCEL":
					return SIPCommand.Cancel;
				case "OPTIONS":
					return SIPCommand.Options;
				case "MESSAGE":
					return SIPCommand.Message;
				case "SUBSCRIBE":
					return SIPCommand.Subscribe;
				case "NOTIFY":
					return SIPCommand.Notify;
				case "INFO":
					return SIPCommand.Info;
				case "REGISTER":
					return SIPCommand.Register;
				default:
					// A method not listed here, such as UPDATE, is not recognized.
					return SIPCommand.Invalid;
			}
		}
		
		public string SIPStatusToString(SIPStatus status)
		{
			switch(status)
			{
				case SIPStatus.Trying:
					return "Trying";
				case SIPStatus.DialogEstablishement:
					return "Dialog Establishement";
				case SIPStatus.Ringing:
					return "Ringing";
				case SIPStatus.Ok:
					return "OK";
				case SIPStatus.BadRequest:
					return "Bad Request";
				case SIPStatus.Unauthorized:
					return "Unauthorized";
				case SIPStatus.UnsupportedMediaType:
					return "Unsupported Media Type";
				case SIPStatus.TemporarilyUnavailable:
					return "Temporarily Unavailable";
				case SIPStatus.CallLegTransactionDoesNotExist:
					return "Call Leg/Transaction Does Not Exist";
				case SIPStatus.BusyHere:
					return "Busy Here";
				case SIPStatus.RequestTerminated:
					// Reason text for 487 differs from the enum name.
					return "Request Cancelled";
				case SIPStatus.ServerInternalError:
					return "Server Internal Error";
				case SIPStatus.NotImplemented:
					return "Not Implemented";
				case SIPStatus.Declined:
					return "Declined";
				default:
					throw new ArgumentOutOfRangeException("status");
			}
		}
		
		public void SetCommand(SIPCommand command, string uri)
		{
			CommandRaw = SIPCommandToString(command) + " " + uri + " SIP/2.0";
		}
		
		public void SetSDPBody(SDPPacket sdp)
		{
			ContentType = ContentTypeSDP;
			Body = sdp.ToString();
		}
		
		public void SetDTMFBody(char key)
		{
			ContentType = ContentTypeDTMF;
			// The duration is fixed at 250 for every key.
			Body = "Signal=" + key + "\r\n" +
			       "Duration=250\r\n";
		}
		
		public static SIPMessage ReadNext(StreamReader reader)
		{
			List<string> lines = new List<string>();
			string line;

			// Header lines run until the first empty line, which separates the header from the
			// body.
			while((line = reader.ReadLine()) != null)
			{
				if(line == "")
					break;
				lines.Add(line);
			}
			
			// Reaching end of stream before the blank line ends the header means no complete
			// message; any partly read header lines are dropped.
			if(line == null)
				return null;

			SIPMessage message = Parse(lines);

			// A missing or empty Content-Length reads as 0, so the body is skipped; a non-numeric
			// value throws from int.Parse here, before any body is read.
			int length = message.ContentLength;
			if(length < 0)
				throw new SIPMessageException();

			StringBuilder body = new StringBuilder();
			// The buffer is capped at 4096 chars so a large declared length does not allocate it
			// all at once; with length 0 the array is empty and the loop below never runs.
			char[] buf = new char[Math.Min(length, 4096)];
			int bytes = 0;
			while(bytes < length)
			{
				// Content-Length counts UTF-8 bytes and a char takes at most three, so asking for a
				// third of the remaining bytes never reads past the body, and the reader is left at
				// the start of the next message.
				int read = reader.Read(buf, 0, Math.Max(1, Math.Min(buf.Length, (length - bytes) / 3)));
				// The stream ended before the declared body arrived, so the message is incomplete.
				if(read <= 0)
					throw new SIPMessageException();
				body.Append(buf, 0, read);
				bytes = Encoding.UTF8.GetByteCount(body.ToString());
			}
			message.Body = body.ToString();
			
			return message;
		}
		
		public static SIPMessage FromData(byte[] data)
		{
			string str = Encoding.UTF8.GetString(data);
			string split = NL + NL;
			int i = str.IndexOf(split);
			if(i != -1)
			{
				string[] head = str.Substring(0, i).Split(new string[] { NL }, StringSplitOptions.None);
				string body = str.Substring(i + split.Length);

				SIPMessage message = Parse(head);
				// The body must match Content-Length exactly in UTF-8 bytes; a packet with extra or
				// missing trailing data is rejected.
				if(message.ContentLength != Encoding.UTF8.GetByteCount(body))
					throw new ArgumentOutOfRangeException();
				message.Body = body;
				return message;
			}
			
			// Data without a blank line ending the header is not treated as a message.
			return null;
		}
		
		private static SIPMessage Parse(IEnumerable<string> lines)
		{
			SIPMessage message = new SIPMessage();

			foreach(string line in lines)
			{
				// The first line is always taken as the request or status line, whatever it
				// contains.
				if(message.CommandRaw == null)
				{
					message.CommandRaw = line;
					continue;
				}
				// Only the exact separator colon-space is accepted, and only its first occurrence
				// divides name and value; a line without it, such as "Via:x", throws.
				string[] split = line.Split(new string[] { ": " }, 2, StringSplitOptions.None);
				if(split.Length != 2)
					throw new SIPMessageException();
				PropertyAccess propertyAccess;
				// Header names are matched case-sensitively against the table, and unknown headers
				// are skipped rather than kept, so they are lost when the message is written
				// again. Further Via lines are joined to the first with commas, top one first.
				if(_PropertyAccess.TryGetValue(split[0], out propertyAccess))
					propertyAccess.SetValue(message, split[0] == "Via" && message.Via != null ? message.Via + ", " + split[1] : split[1]);
				else
					Console.WriteLine("unknown " + line);
			}

			return message;
		}
		
		public override string ToString()
		{
			string str = "";
			// Content-Length is recomputed from Body on every write, so any value set earlier is
			// overwritten; it counts the UTF-8 bytes that ToData sends, so "Tür" yields 4.
			if(string.IsNullOrEmpty(Body))
				ContentLength = 0;
			else
				ContentLength = Encoding.UTF8.GetByteCount(Body);

			str += CommandRaw + NL;
			foreach(var kvp in _PropertyAccess)
			{
				string value = kvp.Value.GetValue(this);
				// Null properties are left out entirely; an empty string still produces a header
				// line with no value.
				if(value != null)
					str += kvp.Key + ": " + value + NL;
			}
			// The blank line ending the header is always written, even with no body.
			str += NL;
			if(!string.IsNullOrEmpty(Body))
				str += Body;
			
			return str;
		}
		
		public byte[] ToData()
		{
			return Encoding.UTF8.GetBytes(this.ToString());
		}
		
		public static SIPMessage OkResponseTo(SIPMessage incomming)
		{
			return ResponseTo(incomming, SIPStatus.Ok);
		}
		
		public static SIPMessage TryingResponseTo(SIPMessage incomming)
		{
			return ResponseTo(incomming, SIPStatus.Trying);
		}
		
		public static SIPMessage RingingResponseTo(SIPMessage incomming)
		{
			return ResponseTo(incomming, SIPStatus.Ringing);
		}
		
		public static SIPMessage BusyResponseTo(SIPMessage incomming)
		{
			return ResponseTo(incomming, SIPStatus.BusyHere);
		}
		
		public static SIPMessage RequestTerminatedResponseTo(SIPMessage incomming)
		{
			return ResponseTo(incomming, SIPStatus.RequestTerminated);
		}
		
		/// <summary>
		/// Copies the dialog-identifying headers so the reply matches the request; CommandRaw stays
		/// null until a status is set, so the result alone reports IsContinuation as true.
		/// </summary>
		public static SIPMessage ResponseTo(SIPMessage incomming)
		{
			SIPMessage outgoing = new SIPMessage();
			outgoing.Via = incomming.Via;
			outgoing.From = incomming.From;
			outgoing.To = incomming.To;
			outgoing.CallID = incomming.CallID;
			outgoing.CSeq = incomming.CSeq;
			// Responses always carry this fixed agent string instead of copying the caller's.
			outgoing.UserAgent = StackUserAgent;
			outgoing.Allow = incomming.Allow;
			// Reset here, though ToString recomputes it from Body anyway.
			outgoing.ContentLength = 0;
            // A bare rport parameter in Via gets the value 5060 filled in; the replace only
            // matches when rport is followed by another parameter, so a trailing ";rport" stays as
            // is. Via must be non-null here or this throws.
            outgoing.Via = outgoing.Via.Replace(";rport;", ";rport=5060;");

			return outgoing;
		}
		
		public static SIPMessage ResponseTo(SIPMessage incomming, SIPStatus status)
		{
			var result = ResponseTo(incomming);
			result.Status = status;
			return result;
		}
		
		#endregion
	}
	
	#endregion
}
