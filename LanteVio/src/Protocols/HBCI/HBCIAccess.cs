/*
 * Builds HBCI dialog messages as text and exchanges them through a delegate that takes a request
 * string and returns the reply. Public operations pass their segments to ExchangeSigned, which
 * wraps them in a signature head and trailer carrying the PIN. ExchangeEncrypted then wraps that
 * in message head, encryption head, data and end segments, sends it and returns the inner payload.
 * The message number, message ID, key ID and version strings are state shared across calls: Login
 * resets the numbering, and SyncKey replaces the key ID and versions from the reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;

namespace LanteVio.Protocols.HBCI
{
	public class HBCIAccess
	{
		/// <summary>
		/// Counts messages in the current dialog; Login resets it to 1 and each ExchangeEncrypted
		/// raises it after filling it in.
		/// </summary>
		private int _MessageNumber;
		private String _MessageID, _UserID, _Pin, _Blz, _KeyID;
		private String _BpdVersion, _UpdVersion;

		public delegate string ExchangeDataDelegate(string input);
		private ExchangeDataDelegate _ExchangeData;

		public HBCIAccess(String blz, String userId, String pin, ExchangeDataDelegate exchangeData)
		{
			_UserID = userId;
			_Pin = pin;
			_Blz = blz;

			_MessageNumber = 1;
			_MessageID = "0";
			_KeyID = "0";
			_BpdVersion = "0";
			_UpdVersion = "0";

			_ExchangeData = exchangeData;
		}

		public HBCIAccess(String blz, String userId, String pin, String url)
			: this(blz, userId, pin, GetHttpDataExchange(url))
		{
		}

		/// <summary>
		/// Each call of the returned delegate opens a new POST request to url. The body is the
		/// message as ISO-8859-1 bytes, Base64-encoded; the reply body is Base64-decoded and read
		/// back as ISO-8859-1.
		/// </summary>
		public static ExchangeDataDelegate GetHttpDataExchange(String url)
		{

			return new ExchangeDataDelegate(
				delegate(string input)
				{
					HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);

					req.Method = "POST";
					req.SendChunked = false;
					req.Proxy = new WebProxy();

					Encoding encoding = Encoding.GetEncoding("iso-8859-1");
					byte[] buffer = encoding.GetBytes(System.Convert.ToBase64String(encoding.GetBytes(input)));

					req.ContentLength = buffer.Length;
					req.ContentType = "text/html;charset=ISO-8859-1";

					Stream stream = req.GetRequestStream();
					stream.Write(buffer, 0, buffer.Length);
					stream.Flush();
					stream.Close();

					using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
					using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
						return encoding.GetString(System.Convert.FromBase64String(sr.ReadToEnd()));
				});
		}

		public string BpdVersion
		{
			get
			{
				return _BpdVersion;
			}
			set
			{
				_BpdVersion = value;
			}
		}

		public string UpdVersion
		{
			get
			{
				return _UpdVersion;
			}
			set
			{
				_UpdVersion = value;
			}
		}


		/// <summary>
		/// False while the key ID is still the constructor default "0"; SyncKey can set it from the
		/// HISYN reply.
		/// </summary>
		public bool HasKey
		{
			get
			{
				return !String.IsNullOrEmpty(_KeyID) && _KeyID != "0";
			}
		}


		private static void GetDateTimeString(out String date, out String time)
		{
			DateTime n = DateTime.Now;
			date = n.Year.ToString() + n.Month.ToString().PadLeft(2, '0') + n.Day.ToString().PadLeft(2, '0');
			time = n.Hour.ToString().PadLeft(2, '0') + n.Minute.ToString().PadLeft(2, '0') + n.Second.ToString().PadLeft(2, '0');
		}

		/// <summary>
		/// Sends HKKAZ for ktoId repeatedly and concatenates every HIKAZ payload. After each reply,
		/// element 3 of the HIRMS group starting with 3040 is sent as the next request's trailing
		/// field, and the loop ends when no such element arrives.
		/// </summary>
		public string GetStatements(string ktoId)
		{
			String allAnswers = "";
			String nextPoint = null;

			while (true)
			{
				String request = "HKKAZ:3:5+" + ktoId + "::280:" + _Blz + "+N";
				if (!String.IsNullOrEmpty(nextPoint))
					request += "++++" + nextPoint;
				request += "'";

				HBCIParser parser = new HBCIParser(ExchangeSigned(request, 4));
				nextPoint = GetElement("HIRMS", "3040", 3, parser.Segments);

				String answer = GetElement("HIKAZ", 0, 0, parser.Segments);
				if (!String.IsNullOrEmpty(answer))
					allAnswers += answer;

				if (String.IsNullOrEmpty(nextPoint))
					break;
			}

			return allAnswers;
		}

		public void LogOut()
		{
			String logOut = "HKEND:3:1+" + _KeyID + "'";
			ExchangeSigned(logOut, 4);
		}

		/// <summary>
		/// Sends identification, version and HKSYN segments numbered 3 to 5 with the stored BPD and
		/// UPD versions. It then keeps any key ID and versions found in the reply; empty or missing
		/// values leave the old ones in place.
		/// </summary>
		public void SyncKey()
		{
			String syncKey = "HKIDN:3:2+280:[BLZ]+[USER]+[KEYID]+1'HKVVB:4:2+[BPV]+[UPV]+1+[APP]+100'HKSYN:5:2+0'";

			String appId = "LANTEVIO";

			syncKey = syncKey.Replace("[KEYID]", _KeyID).Replace("[USER]", _UserID).Replace("[BLZ]", _Blz).Replace("[APP]", appId);
			syncKey = syncKey.Replace("[BPV]", _BpdVersion).Replace("[UPV]", _UpdVersion);

			HBCIParser parser = new HBCIParser(ExchangeSigned(syncKey, 6));
			String nBPV = GetElement("HIBPA", 0, 0, parser.Segments);
			String nUPV = GetElement("HIUPA", 1, 0, parser.Segments);
			String nSyncedKeyId = GetElement("HISYN", 0, 0, parser.Segments);

			if (!String.IsNullOrEmpty(nSyncedKeyId))
				_KeyID = nSyncedKeyId;

			if (!String.IsNullOrEmpty(nBPV))
				_BpdVersion = nBPV;

			if (!String.IsNullOrEmpty(nUPV))
				_UpdVersion = nUPV;
		}

		/// <summary>
		/// Starts a new dialog by setting the message number to 1 and the ID to "0" before sending,
		/// with both versions sent as 0. The returned payload is discarded, but ExchangeEncrypted
		/// still takes the message ID from the reply.
		/// </summary>
		public void Login()
		{
			_MessageNumber = 1;
			_MessageID = "0";
			String userKey = "HKIDN:3:2+280:[BLZ]+[USER]+[KEYID]+1'HKVVB:4:2+0+0+1+[APP]+100'";
			String appId = "LANTEVIO";

			userKey = userKey.Replace("[KEYID]", _KeyID).Replace("[USER]", _UserID).Replace("[BLZ]", _Blz).Replace("[APP]", appId);
			ExchangeSigned(userKey, 5);
		}

		/// <summary>
		/// Wraps input between signature head and trailer. nextNumber must be one above the last
		/// segment number in input; the message end segment then gets nextNumber + 1.
		/// </summary>
		private String ExchangeSigned(String input, int nextNumber)
		{
			String date, time;
			GetDateTimeString(out date, out time);

			//	<!-- Signaturkopf für Transaktion -->
			String signature = "HNSHK:2:3+911+[DATE][TIME]+1+1+1::[KEYID]+1+1:[DATE]:[TIME]+1:999:1+6:10:16+280:[BLZ]:[USER]:S:0:0'"
				+ "[CONTENT]"
				+ "HNSHA:[NEXTNR]:1+[DATE][TIME]++[PIN]'";

			signature = signature.Replace("[NEXTNR]", nextNumber.ToString()).Replace("[KEYID]", _KeyID).Replace("[USER]", _UserID).Replace("[BLZ]", _Blz).Replace("[PIN]", _Pin).Replace("[DATE]", date).Replace("[TIME]", time);

			// Content goes in after all placeholders are filled, so placeholder text inside input
			// is left as is.
			signature = signature.Replace("[CONTENT]", input);

			return ExchangeEncrypted(signature, nextNumber + 1);
		}

		/// <summary>
		/// Returns elementNumber of the first long-enough group, in a segment named segmentName,
		/// whose first element equals groupName; null when none matches.
		/// </summary>
		private string GetElement(String segmentName, String groupName, int elementNumber, IEnumerable<Segment> segments)
		{
			foreach (var s in segments)
			{
				if (s.Name != segmentName)
					continue;
				foreach (var g in s.Groups)
				{
					if (g.Elements.Count < elementNumber + 1)
						continue;
					if (g.Elements[0] != groupName)
						continue;

					return g.Elements[elementNumber];
				}
			}

			return null;
		}

		/// <summary>
		/// Returns element elementNumber of group groupNumber in the first segment named
		/// segmentName that has both; shorter segments are skipped, and null means no match.
		/// </summary>
		private string GetElement(String segmentName, int groupNumber, int elementNumber, IEnumerable<Segment> segments)
		{
			foreach (var s in segments)
			{
				if (s.Name != segmentName)
					continue;

				if (s.Groups.Count < groupNumber + 1 || s.Groups[groupNumber].Elements.Count < elementNumber + 1)
					continue;

				return s.Groups[groupNumber].Elements[elementNumber];

			}

			return null;
		}

		private String ExchangeEncrypted(String input, int nextNumber)
		{
			String date, time;
			GetDateTimeString(out date, out time);

			String encryption = "HNHBK:1:3+[LENGTH____]+220+[MSGID]+[MSGNR]'"//Nachrichtenkopf
				+ "HNVSK:998:2+998+1+1::[KEYID]+1:[DATE]:[TIME]+2:2:13:@16@0000000000000000:5:1+280:[BLZ]:[USER]:V:0:0+0'" // Encryption Head
				+ "HNVSD:999:1+@[ENCRYPTED_LENGTH]@[ENCRYPTED]'" //encrypted content
				+ "HNHBS:[NEXTNR]:1+[MSGNR]'"; //Nachrichtenabschluß

			encryption = encryption.Replace("[MSGID]", _MessageID).Replace("[MSGNR]", _MessageNumber.ToString()).Replace("[NEXTNR]", nextNumber.ToString());
			encryption = encryption.Replace("[KEYID]", _KeyID).Replace("[USER]", _UserID).Replace("[BLZ]", _Blz);
			encryption = encryption.Replace("[DATE]", date).Replace("[TIME]", time);

			encryption = encryption.Replace("[ENCRYPTED_LENGTH]", input.Length.ToString()).Replace("[ENCRYPTED]", input);


			// The placeholder is exactly 12 characters, as is the zero-padded number, so the
			// length measured before replacing equals the final length; 345 characters becomes
			// 000000000345.
			encryption = encryption.Replace("[LENGTH____]", encryption.Length.ToString().PadLeft(12, '0'));

			_MessageNumber++;
			HBCIParser parser = new HBCIParser(_ExchangeData(encryption));


			// check for errors
			var allSegments = new List<Segment>(parser.Segments);
			// Reply segments are handled in order. HIRMS codes are printed, and HNHBK supplies the
			// message ID for later messages. HNVSD's first element is returned as the inner
			// message for callers to parse again, while reaching HNHBS first returns an empty
			// string; a reply with neither throws.
			foreach (var item in allSegments)
			{
				switch (item.Name)
				{
					case "HIRMS":
						var returnCode = item.Groups[0].Elements[2];
						// describes a return code for banking responses
						// for further info, look e.g. at
						// http://www.hbci-zka.de/spec/3_0/Rueckmeldungscodes_2010-08-10_final_draft.pdf

						System.Console.WriteLine("HBCI Problem? " + returnCode);
						break;
					case "HNHBK":
						if (item.Groups.Count >= 3 && item.Groups[2].Elements.Count >= 1)
							_MessageID = item.Groups[2].Elements[0];
						break;
					case "HNVSD":
						return item.Groups[0].Elements[0];
					case "HNHBS":
						return "";
					default:
						continue;
				}

			}

			throw new Exception();
		}


	}
}
