// Bank: a stand-in for an HBCI PIN/TAN bank server, for running and testing LanteVio's HBCIAccess
// without a real bank. It listens on http://127.0.0.1:<port>/ and takes each POST body as the
// Base64 of an ISO-8859-1 HBCI message (HNHBK, HNVSK, HNVSD around HNSHK, the orders, HNSHA; then
// HNHBS). It checks BLZ and user (HNSHK) and the PIN (HNSHA) against its command line and answers
// in the same envelope: HNHBK with the dialog id, HNVSD holding HIRMG/HIRMS return codes (9xxx on
// a wrong BLZ, user or PIN or an unknown dialog), HISYN with a new customer system id, HIBPA and
// HIUPA/HIUPD when the client's versions are old, HIKAZ with MT940 built from the bookings of the
// data file (a semicolon CSV export, bookings.csv beside Bank.exe) paged by PageSize with HIRMS
// 3040 and a continuation point, and HKEND acknowledged by closing the dialog.
//
// Usage: mono Bank.exe <port> <blz> <user> <pin> [bookings.csv]      (Ctrl-C stops it)

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using LanteVio.Formats.CSV;
using LanteVio.Protocols.HBCI;

namespace Bank
{
	public class BankServer : IDisposable
	{
		public const string BpdVersion = "12";
		public const string UpdVersion = "5";
		public const int PageSize = 3;

		private static readonly Encoding _Latin1 = Encoding.GetEncoding("iso-8859-1");
		private static readonly CultureInfo _German = CultureInfo.GetCultureInfo("de-DE");

		private readonly string _Blz, _User, _Pin;
		private readonly CSV _Bookings;
		private readonly HttpListener _Listener;
		// Open dialogs: dialog id -> the message number expected next.
		private readonly Dictionary<string, int> _Dialogs = new Dictionary<string, int>();
		private int _LastId;

		public BankServer(int port, string blz, string user, string pin, string bookingsFile)
		{
			_Blz = blz;
			_User = user;
			_Pin = pin;
			using (var reader = new StreamReader(bookingsFile))
				_Bookings = new CSV(reader);

			_Listener = new HttpListener();
			// Listens on plain HTTP on the loopback address only, whereas FinTS PIN/TAN bank
			// servers are reached over HTTPS.
			_Listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			_Listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			_Listener.Close();
		}

		private void Serve()
		{
			while (true)
			{
				HttpListenerContext ctx;
				try
				{
					ctx = _Listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				try
				{
					string body;
					using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.ASCII))
						body = reader.ReadToEnd();
					string answer = Answer(_Latin1.GetString(Convert.FromBase64String(body)));
					byte[] buffer = _Latin1.GetBytes(Convert.ToBase64String(_Latin1.GetBytes(answer)));
					ctx.Response.ContentType = "text/plain;charset=ISO-8859-1";
					ctx.Response.ContentLength64 = buffer.Length;
					ctx.Response.OutputStream.Write(buffer, 0, buffer.Length);
				}
				catch (Exception e)
				{
					Console.WriteLine("Bad request: " + e.Message);
					ctx.Response.StatusCode = 400;
				}
				ctx.Response.Close();
			}
		}

		private static Segment Find(List<Segment> segments, string name)
		{
			return segments.FirstOrDefault(s => s.Name == name);
		}

		private static string Element(Segment s, int group, int element)
		{
			if (s == null || s.Groups.Count <= group || s.Groups[group].Elements.Count <= element)
				return null;
			return s.Groups[group].Elements[element];
		}

		private static string Escape(string text)
		{
			var sb = new StringBuilder();
			foreach (char c in text)
			{
				if ("?'+:@".IndexOf(c) >= 0)
					sb.Append('?');
				sb.Append(c);
			}
			return sb.ToString();
		}

		private static string Binary(string data)
		{
			return "@" + data.Length + "@" + data;
		}

		private string Answer(string request)
		{
			var outer = new List<Segment>(new HBCIParser(request).Segments);
			Segment head = Find(outer, "HNHBK");
			string hbciVersion = Element(head, 1, 0), dialogId = Element(head, 2, 0), messageNumber = Element(head, 3, 0);
			var inner = new List<Segment>(new HBCIParser(Element(Find(outer, "HNVSD"), 0, 0)).Segments);
			Segment signatureHead = Find(inner, "HNSHK");
			string keyId = Element(signatureHead, 4, 2) ?? "0";
			List<string> name = signatureHead == null ? null : signatureHead.Groups[signatureHead.Groups.Count - 1].Elements;

			var answer = new StringBuilder();
			int number = 2;
			Action<string, int, int, string[]> add = (segmentName, version, reference, groups) =>
				answer.Append(segmentName + ":" + number++ + ":" + version + (reference > 0 ? ":" + reference : "") + "+" + String.Join("+", groups) + "'");

			string error = null;
			int expected;
			if (name == null || name.Count < 3 || name[1] != _Blz || name[2] != _User)
				error = "9210::" + Escape("Bankleitzahl oder Benutzerkennung unbekannt");
			else if (Element(Find(inner, "HNSHA"), 2, 0) != _Pin)
				error = "9931::PIN falsch";
			else if (dialogId == "0" && Find(inner, "HKIDN") != null)
			{
				dialogId = "DLG" + (++_LastId);
				_Dialogs[dialogId] = 1;
			}
			else if (!_Dialogs.TryGetValue(dialogId, out expected) || expected.ToString() != messageNumber)
				error = "9800::" + Escape("Dialog unbekannt oder Nachrichtennummer falsch");

			if (error != null)
				add("HIRMG", 2, 0, new[] { error });
			else
			{
				_Dialogs[dialogId] = int.Parse(messageNumber) + 1;
				add("HIRMG", 2, 0, new[] { "0010::Nachricht entgegengenommen" });
				foreach (Segment order in inner)
					Order(order, dialogId, add);
			}

			string date = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture), time = DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture);
			string payload = answer.ToString();
			string message = "HNHBK:1:3+[LENGTH____]+" + hbciVersion + "+" + dialogId + "+" + messageNumber + "+" + Element(head, 2, 0) + ":" + messageNumber + "'"
				+ "HNVSK:998:2+998+1+1::" + keyId + "+1:" + date + ":" + time + "+2:2:13:@16@0000000000000000:5:1+280:" + _Blz + ":" + _User + ":V:0:0+0'"
				+ "HNVSD:999:1+" + Binary(payload) + "'"
				+ "HNHBS:" + number + ":1+" + messageNumber + "'";
			return message.Replace("[LENGTH____]", message.Length.ToString().PadLeft(12, '0'));
		}

		private void Order(Segment order, string dialogId, Action<string, int, int, string[]> add)
		{
			switch (order.Name)
			{
				case "HNSHK":
				case "HNSHA":
					return;
				case "HKIDN":
					add("HIRMS", 2, order.Number, new[] { "0020::" + Escape("Kunde identifiziert") });
					return;
				case "HKVVB":
					add("HIRMS", 2, order.Number, new[] { "0020::" + Escape("Verarbeitungsvorbereitung durchgeführt") });
					if (Element(order, 0, 0) != BpdVersion)
						add("HIBPA", 3, order.Number, new[] { BpdVersion, "280:" + _Blz, "Bank", "1", "1", "220" });
					if (Element(order, 1, 0) != UpdVersion)
					{
						add("HIUPA", 4, order.Number, new[] { Escape(_User), UpdVersion, "0" });
						foreach (string account in Enumerable.Range(0, _Bookings.Count).Select(i => _Bookings[i, "Auftragskonto"]).Distinct())
							add("HIUPD", 4, order.Number, new[] { account + "::280:" + _Blz, Escape(_User), "EUR" });
					}
					return;
				case "HKSYN":
					add("HIRMS", 2, order.Number, new[] { "0020::" + Escape("Auftrag ausgeführt") });
					add("HISYN", 4, order.Number, new[] { "SYS" + (++_LastId) });
					return;
				case "HKKAZ":
					Statements(order, add);
					return;
				case "HKEND":
					_Dialogs.Remove(dialogId);
					add("HIRMS", 2, order.Number, new[] { "0100::Dialog beendet" });
					return;
				default:
					add("HIRMS", 2, order.Number, new[] { "9120::" + Escape("Geschäftsvorfall " + order.Name + " nicht unterstützt") });
					return;
			}
		}

		private void Statements(Segment order, Action<string, int, int, string[]> add)
		{
			string account = Element(order, 0, 0);
			if (Element(order, 0, 3) != _Blz)
			{
				add("HIRMS", 2, order.Number, new[] { "9260::" + Escape("Konto nicht bei dieser Bank") });
				return;
			}
			List<int> rows = Enumerable.Range(0, _Bookings.Count).Where(i => _Bookings[i, "Auftragskonto"] == account).ToList();
			string point = Element(order, 5, 0);
			int start = String.IsNullOrEmpty(point) ? 0 : int.Parse(point);
			if (start >= rows.Count)
			{
				add("HIRMS", 2, order.Number, new[] { "3010::" + Escape("Keine Umsätze vorhanden") });
				return;
			}
			int end = Math.Min(start + PageSize, rows.Count);
			if (end < rows.Count)
				add("HIRMS", 2, order.Number, new[] { "3040::" + Escape("Es liegen weitere Informationen vor") + ":" + end });
			else
				add("HIRMS", 2, order.Number, new[] { "0020::" + Escape("Auftrag ausgeführt") });
			add("HIKAZ", 5, order.Number, new[] { Binary(Mt940(account, rows, start, end)) });
		}

		private decimal Amount(int row)
		{
			return decimal.Parse(_Bookings[row, "Betrag"], NumberStyles.Number, _German);
		}

		private DateTime Date(int row, string column)
		{
			return DateTime.ParseExact(_Bookings[row, column], "dd.MM.yyyy", CultureInfo.InvariantCulture);
		}

		private static string Money(decimal value)
		{
			return Math.Abs(value).ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
		}

		private static string Balance(decimal value, DateTime date)
		{
			return (value < 0 ? "D" : "C") + date.ToString("yyMMdd", CultureInfo.InvariantCulture) + "EUR" + Money(value);
		}

		// Subfields "?NN" of an :86: line, each at most 27 characters, numbered from first on.
		private static string Subfields(int first, int count, string text)
		{
			string ret = "";
			for (int i = 0; i < count && i * 27 < text.Length; i++)
				ret += "?" + (first + i).ToString("00") + text.Substring(i * 27, Math.Min(27, text.Length - i * 27));
			return ret;
		}

		// One statement per page: opening balance from the bookings before the page, then :61: and
		// :86: for each booking, closing balance, and "-" at the end.
		private string Mt940(string account, List<int> rows, int start, int end)
		{
			// The opening balance is the sum of this account's earlier bookings in the file, so
			// the first page always opens at zero; a real MT940 :60F: line carries the account's
			// actual booked balance.
			decimal balance = rows.Take(start).Sum(r => Amount(r));
			var sb = new StringBuilder();
			sb.Append(":20:STARTUMS\r\n:25:" + _Blz + "/" + account + "\r\n:28C:" + (start / PageSize + 1) + "\r\n");
			sb.Append(":60F:" + Balance(balance, Date(rows[start], "Valutadatum")) + "\r\n");
			for (int i = start; i < end; i++)
			{
				int r = rows[i];
				decimal value = Amount(r);
				balance += value;
				sb.Append(":61:" + Date(r, "Valutadatum").ToString("yyMMdd", CultureInfo.InvariantCulture) + Date(r, "Buchungstag").ToString("MMdd", CultureInfo.InvariantCulture)
					+ (value < 0 ? "D" : "C") + "R" + Money(value) + "NTRFNONREF\r\n");
				sb.Append(":86:000" + Subfields(0, 1, _Bookings[r, "Buchungstext"]) + Subfields(20, 10, _Bookings[r, "Verwendungszweck"])
					+ Subfields(30, 1, _Bookings[r, "BLZ"]) + Subfields(31, 1, _Bookings[r, "Kontonummer"])
					+ Subfields(32, 2, _Bookings[r, "Begünstigter/Zahlungspflichtiger"]) + "\r\n");
			}
			sb.Append(":62F:" + Balance(balance, Date(rows[end - 1], "Valutadatum")) + "\r\n-\r\n");
			return sb.ToString();
		}
	}

	public static class Program
	{
		public static void Main(string[] args)
		{
			if (args.Length < 4)
			{
				Console.Error.WriteLine("usage: mono Bank.exe <port> <blz> <user> <pin> [bookings.csv]");
				Environment.Exit(2);
			}
			string file = args.Length > 4 ? args[4] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bookings.csv");
			using (new BankServer(int.Parse(args[0]), args[1], args[2], args[3], file))
			{
				Console.WriteLine("Bank " + args[1] + " serving " + file + " on http://127.0.0.1:" + args[0] + "/");
				Thread.Sleep(Timeout.Infinite);
			}
		}
	}
}
