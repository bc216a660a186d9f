/*
 * Tests the banking code against a local BankServer and fixed texts: HBCI key sync, login and
 * statement fetching, the HBCI segment parser, the MT940 and CSV readers that produce Transfer
 * lists, and Transfer merging and XML saving. The server is fed bookings.csv from the output
 * directory, and its statements are compared with the same file read through the CSV path, so both
 * readers must agree field by field and in order. Parsing runs under de-DE through InCulture,
 * which sets the culture only on the calling thread and restores it in a finally block even when
 * parsing throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Bank;
using LanteVio.DataTypes;
using LanteVio.Formats.CSV;
using LanteVio.Protocols.HBCI;
using Xunit;

namespace Tests
{
	public class BankingTests
	{
		const string Blz = "10020030", User = "kunde1", Pin = "12345", Account = "1234567890";
		static readonly string Bookings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bookings.csv");

		// Transfer.FromCSV parses with the current culture and the bank texts are German.
		// Set only on this test's thread, restored afterwards.
		static T InCulture<T>(string name, Func<T> f)
		{
			CultureInfo old = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
			try
			{
				return f();
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = old;
			}
		}

		/// <summary>
		/// Binds a listener to port 0 to learn a free loopback port, releases it and hands the
		/// number to BankServer; the caller disposes the server and gets the base URL through url.
		/// </summary>
		static BankServer StartBank(out string url)
		{
			var free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			url = "http://127.0.0.1:" + port + "/";
			return new BankServer(port, Blz, User, Pin, Bookings);
		}

		static List<Transfer> Mt940(string text)
		{
			return InCulture("de-DE", () => new MT940(new StringReader(text)).Transfers.ToList());
		}

		static List<Transfer> FromCsv(TextReader reader)
		{
			return InCulture("de-DE", () => Transfer.FromCSV(new CSV(reader)));
		}

		/// <summary>
		/// Payer is P plus the day, so tests can check that payer names survive a round trip and
		/// tell bookings of different days apart.
		/// </summary>
		static Transfer Booking(int day, float value, string text, string account = "1122334455")
		{
			return new Transfer { Date = new DateTime(2026, 1, day), Value = value, Text = text, AccountBlz = "20030040", AccountNumber = account, Payer = "P" + day };
		}

		[Fact]
		public void HBCIAccess_FetchesTheBankBookingsAsMt940()
		{
			string url;
			using (StartBank(out url))
			{
				var access = new HBCIAccess(Blz, User, Pin, url);
				access.SyncKey();
				Assert.True(access.HasKey);
				Assert.Equal(BankServer.BpdVersion, access.BpdVersion);
				Assert.Equal(BankServer.UpdVersion, access.UpdVersion);

				access.Login();
				string statements = access.GetStatements(Account);
				access.LogOut();

				List<Transfer> exported;
				using (var reader = new StreamReader(Bookings))
					exported = FromCsv(reader);
				// The export holds more bookings than one server page, and the reply carries
				// exactly two :20: reference fields, i.e. two statement blocks; the count check
				// below then shows no booking is lost across them.
				Assert.True(exported.Count > BankServer.PageSize);
				Assert.Equal(2, statements.Split(new[] { ":20:" }, StringSplitOptions.None).Length - 1);

				List<Transfer> fetched = Mt940(statements);
				Assert.Equal(exported.Count, fetched.Count);
				// Zip pairs bookings by position, so the MT940 reader must return them in the
				// export's order.
				Assert.All(fetched.Zip(exported, Transfer.AreEqual), Assert.True);
				Assert.Equal(exported.Select(t => t.Payer), fetched.Select(t => t.Payer));
				// Merging two lists of the same bookings keeps each booking once.
				Assert.Equal(exported.Count, Transfer.Merge(fetched, exported).Count);
			}
		}

		[Fact]
		public void HBCIAccess_WrongPinGetsNoKeyAndNoStatements()
		{
			string url;
			using (StartBank(out url))
			{
				var access = new HBCIAccess(Blz, User, "99999", url);
				access.SyncKey();
				Assert.False(access.HasKey);
				// Without a key the BPD version stays "0" and GetStatements returns an empty
				// string rather than throwing.
				Assert.Equal("0", access.BpdVersion);
				access.Login();
				Assert.Equal("", access.GetStatements(Account));
			}
		}

		[Fact]
		public void HBCIParser_SplitsSegmentsGroupsAndElements()
		{
			// An apostrophe ends a segment, + splits groups and : splits elements; the head
			// HIRMS:3:2:4 holds name, number, version and reference, and the empty element between
			// two colons is kept.
			List<Segment> segments = new HBCIParser("HNHBK:1:3+000000000042+220+0+1'HIRMS:3:2:4+3040::Weitere:7+0020::ok'").Segments.ToList();

			Assert.Equal(new[] { "HNHBK", "HIRMS" }, segments.Select(s => s.Name));
			Assert.Equal(3, segments[1].Number);
			Assert.Equal(2, segments[1].Version);
			Assert.Equal(4, segments[1].RefNumber);
			Assert.Equal(new[] { "3040", "", "Weitere", "7" }, segments[1].Groups[0].Elements);
			Assert.Equal("0020", segments[1].Groups[1].Elements[0]);
		}

		[Theory]
		[InlineData("HIRMS:2:2+9050::Fehler?:x+y'HIXYZ:3:1+a+b'", 0, 0, 2, "Fehler:x")]
		[InlineData("HIXYZ:3:1+a++b'", 0, 1, 0, "")]
		[InlineData("HIKAZ:3:1+@5@a+b'c'", 0, 0, 0, "a+b'c")]
		public void HBCIParser_EscapesEmptyGroupsAndBinaryData(string text, int segment, int group, int element, string expected)
		{
			// ? escapes the next character, so ?: becomes a literal colon; ++ gives an empty group
			// whose one element is ""; @5@ announces five bytes of binary data taken verbatim, so
			// the + and apostrophe inside split nothing.
			List<Segment> segments = new HBCIParser(text).Segments.ToList();

			Assert.Equal(expected, segments[segment].Groups[group].Elements[element]);
		}

		[Fact]
		public void MT940_ReadsAStatement()
		{
			// In :61: the first six digits are the value date and the next four the entry date, C
			// marks a credit and R is the funds code, with a decimal comma. In :86: ?00 is the
			// booking type, ?20 and ?21 purpose lines joined by a newline, ?30 the bank code, ?31
			// the account, and ?32 and ?33 the payer name joined without a separator.
			string text = ":20:STARTUMS\r\n:25:10020030/1234567890\r\n:28C:1\r\n:60F:C260101EUR0,00\r\n"
				+ ":61:2601020105CR2450,00NTRFNONREF\r\n"
				+ ":86:000?00GUTSCHRIFT?20Lohn Dezember?21Personalnummer 4711?3010020030\r\n"
				+ "?319988776655?32Muster Werkzeugbau GmbH un?33d Co. KG\r\n"
				+ ":62F:C260102EUR2450,00\r\n-\r\n";

			Transfer t = Mt940(text).Single();

			Assert.Equal(new DateTime(2026, 1, 2), t.Date);
			Assert.Equal(2450f, t.Value);
			Assert.Equal("GUTSCHRIFT", t.Type);
			Assert.Equal("Lohn Dezember" + Environment.NewLine + "Personalnummer 4711", t.Text);
			Assert.Equal("10020030", t.AccountBlz);
			Assert.Equal("9988776655", t.AccountNumber);
			Assert.Equal("Muster Werkzeugbau GmbH und Co. KG", t.Payer);
		}

		[Fact]
		public void MT940_DebitsAreNegativeAndReversalsSkipped()
		{
			// D marks a debit and yields a negative value, RC marks a reversed credit that is left
			// out, and lines lacking a funds code or an entry date still parse.
			string text = ":61:2601030103DR780,50NTRF\r\n:86:000?20Miete\r\n"
				+ ":61:2601040104RCR780,50NTRF\r\n:86:000?20Storno Miete\r\n"
				+ ":61:2601050105CR19,99NTRF\r\n:86:000?20Erstattung\r\n"
				+ ":61:2601060106D5,00NTRF\r\n:86:000?20Gebuehr\r\n" // no funds code
				+ ":61:260107CR7,50NTRF\r\n:86:000?20Zins\r\n"; // no entry date

			List<Transfer> transfers = Mt940(text);

			Assert.Equal(new[] { -780.5f, 19.99f, -5f, 7.5f }, transfers.Select(t => t.Value));
			Assert.Equal(new[] { "Miete", "Erstattung", "Gebuehr", "Zins" }, transfers.Select(t => t.Text));
			// Parsing again under en-US gives the same values, so MT940 amounts with a decimal
			// comma do not depend on the current culture.
			Assert.Equal(transfers.Select(t => t.Value), InCulture("en-US", () => new MT940(new StringReader(text)).Transfers.Select(t => t.Value).ToList()));
		}

		[Fact]
		public void CSV_ReadsABankExportIntoTransfers()
		{
			// Columns are quoted and separated by semicolons; the amount uses German grouping and
			// a decimal comma, so -1.780,50 becomes -1780.5 under de-DE.
			string export = "\"Valutadatum\";\"Buchungstext\";\"Verwendungszweck\";\"Begünstigter/Zahlungspflichtiger\";\"Kontonummer\";\"BLZ\";\"Betrag\"\r\n"
				+ "\"03.01.2026\";\"LASTSCHRIFT\";\"Miete\";\"Hausverwaltung\";\"1122334455\";\"20030040\";\"-1.780,50\"\r\n";

			var csv = new CSV(new StringReader(export));
			Assert.Equal(7, csv.Keys.Count());
			// Count covers data rows only; the header row becomes the keys.
			Assert.Equal(1, csv.Count);
			Assert.Equal("Hausverwaltung", csv[0, "Begünstigter/Zahlungspflichtiger"]);

			Transfer t = FromCsv(new StringReader(export)).Single();
			Assert.Equal(new DateTime(2026, 1, 3), t.Date);
			Assert.Equal(-1780.5f, t.Value);
			Assert.Equal("LASTSCHRIFT", t.Type);
			Assert.Equal("1122334455", t.AccountNumber);
		}

		[Fact]
		public void CSV_KeepsSeparatorsInsideQuotes()
		{
			var csv = new CSV(new StringReader("\"a\";\"b\"\r\n\"Miete; Januar\";\"x;y\"\r\n"));

			Assert.Equal(new[] { "a", "b" }, csv.Keys);
			Assert.Equal("Miete; Januar", csv[0, "a"]);
			Assert.Equal("x;y", csv[0, "b"]);
		}

		[Fact]
		public void Transfer_MergeDropsOnlyTheSameBooking()
		{
			Transfer rent = Booking(3, -780.5f, "Miete Januar");
			var first = new List<Transfer> { Booking(5, 19.99f, "Erstattung"), rent };
			var second = new List<Transfer>
			{
				Booking(3, -780.5f, "Miete" + Environment.NewLine + " Januar"),
				Booking(3, -780.5f, "Miete Februar"),
				Booking(3, -780f, "Miete Januar"),
				Booking(4, -780.5f, "Miete Januar"),
				Booking(3, -780.5f, "Miete Januar", "999"),
			};

			// Only second[0] matches rent, as AreEqual treats its line break before a space as the
			// same text; every other entry differs in one of text, value, day or account. So 2 + 5
			// - 1 = 6 bookings remain, sorted by date, and the copy kept is the one from the first
			// list.
			List<Transfer> merged = Transfer.Merge(first, second);

			Assert.True(Transfer.AreEqual(rent, second[0]));
			Assert.Equal(6, merged.Count);
			Assert.Contains(rent, merged);
			Assert.DoesNotContain(second[0], merged);
			Assert.Equal(merged.OrderBy(t => t.Date).Select(t => t.Date), merged.Select(t => t.Date));

			// Two real bookings alike in every field are both kept, from either list.
			var twice = new List<Transfer> { Booking(6, -2.5f, "Kaffee"), Booking(6, -2.5f, "Kaffee") };
			// Matches pair up one to one: a single booking cancels only one of two identical ones,
			// from either side, so both merges give 2.
			Assert.Equal(2, Transfer.Merge(twice.Take(1), twice).Count);
			Assert.Equal(2, Transfer.Merge(twice, twice.Take(1)).Count);
		}

		[Fact]
		public void Transfer_SavesAndLoadsAList()
		{
			var transfers = new List<Transfer> { Booking(3, -780.5f, "Miete"), Booking(5, 19.99f, "Erstattung") };
			// A unique name in the temp folder, removed in finally whether or not the asserts
			// pass.
			string file = Path.Combine(Path.GetTempPath(), "transfers-" + Guid.NewGuid() + ".xml");
			try
			{
				Transfer.SaveList(file, transfers);
				List<Transfer> loaded = Transfer.LoadList(file);

				Assert.Equal(2, loaded.Count);
				Assert.All(loaded.Zip(transfers, Transfer.AreEqual), Assert.True);
				Assert.Equal(new[] { "P3", "P5" }, loaded.Select(t => t.Payer));
			}
			finally
			{
				File.Delete(file);
			}
		}
	}
}
