/*
 * Checks the iSCSI PDU classes against a captured initiator login and against hand-built byte
 * layouts. PDUs are parsed with BasicHeaderSegment.FromStream and written with ToStream, and
 * fields are checked at their standard header offsets by reading big-endian words with U32. Round
 * trips compare bytes written back with bytes read, and stream positions show that data segments
 * and their padding are consumed exactly. A final test checks that BufferManager reassembles
 * pieces that arrive out of order and overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanteVio.Protocols.RFC3720;
using Xunit;

namespace Tests
{
	public class RFC3720Tests
	{
		// The first PDU `iscsi-ls iscsi://127.0.0.1:PORT` (Debian libiscsi-bin) sent to a plain loopback TCP listener.
		const string IscsiLsLogin =
			"438700000000018b8080d2f40000000021194b7d000000003ea300090000000100000000000000000000000000000000496e69746961746f" +
			"724e616d653d69716e2e323030372d31302e636f6d2e6769746875623a7361686c626572673a6c696269736373693a69736373692d6c7300" +
			"53657373696f6e547970653d446973636f76657279004865616465724469676573743d4e6f6e6500446174614469676573743d4e6f6e6500" +
			"496e697469616c5232543d4e6f00496d6d656469617465446174613d596573004d617842757273744c656e6774683d323632313434004669" +
			"72737442757273744c656e6774683d3236323134340044656661756c7454696d6532576169743d320044656661756c7454696d6532526574" +
			"61696e3d30004d61784f75747374616e64696e675232543d31004572726f725265636f766572794c6576656c3d300049464d61726b65723d" +
			"4e6f004f464d61726b65723d4e6f004d6178436f6e6e656374696f6e733d31004d617852656376446174615365676d656e744c656e677468" +
			"3d3236323134340044617461504455496e4f726465723d596573004461746153657175656e6365496e4f726465723d5965730000";

		/// <summary>
		/// Spaces are removed so that header words can be written in groups. Each two characters
		/// make one byte, for example "01a1" gives 0x01, 0xa1. An odd trailing character is dropped
		/// because Length / 2 rounds down.
		/// </summary>
		static byte[] Hex(string hex)
		{
			hex = hex.Replace(" ", "");
			return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
		}
		static byte[] Write(BasicHeaderSegment pdu)
		{
			var stream = new MemoryStream();
			pdu.ToStream(stream);
			return stream.ToArray();
		}
		/// <summary>
		/// Big-endian read. For example, 00 00 02 00 gives 0x200. A first byte of 0x80 or more
		/// makes the int negative, but the cast back to uint keeps the bits, so ff ff ff ff reads
		/// as 0xffffffff.
		/// </summary>
		static uint U32(byte[] b, int offset) { return (uint) (b[offset] << 24 | b[offset + 1] << 16 | b[offset + 2] << 8 | b[offset + 3]); }
		/// <summary>
		/// ToDictionary throws on a repeated key, so any use of Keys also checks that no key
		/// appears twice.
		/// </summary>
		static Dictionary<string, string> Keys(IEnumerable<KeyValuePair<string, string>> pairs) { return pairs.ToDictionary(p => p.Key, p => p.Value); }

		// hands out at most 3 bytes per Read, as a network stream may
		class TrickleStream : MemoryStream
		{
			public TrickleStream(byte[] buffer) : base(buffer) { }
			/// <summary>
			/// Limiting every Read to 3 bytes forces FromStream to keep reading until it has filled
			/// each header and segment.
			/// </summary>
			public override int Read(byte[] buffer, int offset, int count) { return base.Read(buffer, offset, Math.Min(count, 3)); }
		}

		[Fact]
		public void InitiatorLoginParsesAndWritesBackTheSameBytes()
		{
			byte[] captured = Hex(IscsiLsLogin);
			// Every field checked below must survive parsing, and writing the PDU back must
			// reproduce the capture byte for byte.
			var login = Assert.IsType<LoginRequest>(BasicHeaderSegment.FromStream(new MemoryStream(captured)));
			Assert.True(login.ImmediateDelivery && login.Transit && !login.Continue);
			Assert.Equal(Enums.Stage.LoginOperationalNegotiation, login.CurrentStage);
			Assert.Equal(Enums.Stage.FullFeaturePhase, login.NextStage);
			Assert.Equal(0x8080d2f40000UL, login.ISID);
			Assert.Equal(0x21194b7du, login.InitiatorTaskTag);
			Assert.Equal(0x3ea30009u, login.CmdSN);
			var keys = Keys(login.KeyValuePairs);
			Assert.Equal(18, keys.Count);
			Assert.Equal("iqn.2007-10.com.github:sahlberg:libiscsi:iscsi-ls", keys["InitiatorName"]);
			Assert.Equal("Discovery", keys["SessionType"]);
			Assert.Equal("262144", keys["MaxRecvDataSegmentLength"]);
			Assert.Equal(captured, Write(login));
		}

		[Fact]
		public void LoginRequestVersionMaxIsByte2AndVersionMinByte3()
		{
			byte[] pdu = Hex(IscsiLsLogin);
			pdu[2] = 2;
			pdu[3] = 1;
			var login = (LoginRequest) BasicHeaderSegment.FromStream(new MemoryStream(pdu));
			Assert.Equal(2, login.VersionMax);
			Assert.Equal(1, login.VersionMin);
			Assert.Equal(pdu, Write(login));
		}

		[Fact]
		public void PduArrivingAFewBytesPerReadStillParses()
		{
			byte[] captured = Hex(IscsiLsLogin);
			var stream = new TrickleStream(captured);
			var login = Assert.IsType<LoginRequest>(BasicHeaderSegment.FromStream(stream));
			Assert.Equal(18, login.KeyValuePairs.Count());
			// The position must reach the full capture, padding included. A second read at the end
			// of the stream must return null rather than throw.
			Assert.Equal(captured.Length, stream.Position); // padding consumed too
			Assert.Null(BasicHeaderSegment.FromStream(stream));
		}

		[Fact]
		public void LoginAndTextResponsesReadBack()
		{
			var stream = new MemoryStream();
			new LoginResponse { Transit = true, CurrentStage = Enums.Stage.LoginOperationalNegotiation, NextStage = Enums.Stage.FullFeaturePhase, ISID = 0x8080d2f40000, TSIH = 1, InitiatorTaskTag = 7, StatSN = 1, ExpCmdSN = 2, MaxCmdSN = 3, StatusClass = 2, StatusDetail = 1,
				KeyValuePairs = new[] { new KeyValuePair<string, string>("MaxRecvDataSegmentLength", "8192") } }.ToStream(stream);
			new TextResponse { Final = true, TargetTransferTag = 0xffffffff, InitiatorTaskTag = 8, StatSN = 4, ExpCmdSN = 5, MaxCmdSN = 6,
				KeyValuePairs = new[] { new KeyValuePair<string, string>("TargetName", "iqn.2026-01.test:disk"), new KeyValuePair<string, string>("TargetAddress", "127.0.0.1:3260,1") } }.ToStream(stream);
			stream.Position = 0;

			var login = Assert.IsType<LoginResponse>(BasicHeaderSegment.FromStream(stream));
			Assert.True(login.Transit);
			Assert.Equal(Enums.Stage.FullFeaturePhase, login.NextStage);
			// The expected values are typed (ushort, uint, byte) because boxed values are only
			// equal when their types match, so 1 as an int would not equal a ushort TSIH.
			Assert.Equal(new object[] { 0x8080d2f40000UL, (ushort) 1, 7u, 1u, 2u, 3u, (byte) 2, (byte) 1 }, new object[] { login.ISID, login.TSIH, login.InitiatorTaskTag, login.StatSN, login.ExpCmdSN, login.MaxCmdSN, login.StatusClass, login.StatusDetail });
			Assert.Equal("8192", Keys(login.KeyValuePairs)["MaxRecvDataSegmentLength"]);

			var text = Assert.IsType<TextResponse>(BasicHeaderSegment.FromStream(stream));
			Assert.True(text.Final && !text.Continue);
			Assert.Equal(new[] { 0xffffffffu, 8u, 4u, 5u, 6u }, new[] { text.TargetTransferTag, text.InitiatorTaskTag, text.StatSN, text.ExpCmdSN, text.MaxCmdSN });
			Assert.Equal("127.0.0.1:3260,1", Keys(text.KeyValuePairs)["TargetAddress"]);
			Assert.Equal(stream.Length, stream.Position);
		}

		[Fact]
		public void ScsiResponseDataInAndR2TAtRfcOffsets()
		{
			byte[] rsp = Write(new SCSIResponse { Final = true, InitiatorTaskTag = 9, StatSN = 5, ExpCmdSN = 6, MaxCmdSN = 7, Status = Enums.SAM2Status.CheckCondition,
				BufferState = Enums.BufferState.Underflow, ExpDataSN = 2, ResidualCount = 100, SenseData = new byte[] { 0x70, 0, 5 } });
			Assert.Equal(new byte[] { 0x21, 0x82, 0, 0x02, 0, 0, 0, 5 }, rsp.Take(8));
			Assert.Equal(new[] { 9u, 5u, 6u, 7u, 2u, 100u }, new[] { U32(rsp, 16), U32(rsp, 24), U32(rsp, 28), U32(rsp, 32), U32(rsp, 36), U32(rsp, 44) });
			Assert.Equal(new byte[] { 0, 3, 0x70, 0, 5, 0, 0, 0 }, rsp.Skip(48));

			byte[] dataIn = Write(new SCSIDataIn { Final = true, Status = Enums.SAM2Status.Good, InitiatorTaskTag = 9, TargetTransferTag = 0xffffffff, StatSN = 5, DataSN = 1, BufferOffset = 0x200, Data = new byte[] { 1, 2, 3, 4 } });
			// 0x81 is the Final bit plus the S bit, which is set because a Status was given, and
			// the data segment length is 4.
			Assert.Equal(new byte[] { 0x25, 0x81, 0, 0, 0, 0, 0, 4 }, dataIn.Take(8));
			Assert.Equal(new[] { 9u, 0xffffffffu, 5u, 1u, 0x200u }, new[] { U32(dataIn, 16), U32(dataIn, 20), U32(dataIn, 24), U32(dataIn, 36), U32(dataIn, 40) });
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, dataIn.Skip(48));
			Assert.Equal(0, Write(new SCSIDataIn { Data = new byte[4] })[1] & 0x01); // no status: S bit clear

			byte[] r2t = Write(new ReadyToTransfer { Final = true, LUN = 0x0001000000000000, InitiatorTaskTag = 9, TargetTransferTag = 0x11223344, StatSN = 5, R2TSN = 1, Offset = 0x100, DesiredDataTransferLength = 0x300 });
			Assert.Equal(new byte[] { 0x31, 0x80 }, r2t.Take(2));
			// LUN 0x0001000000000000 puts the 1 in the second LUN byte, at header offset 9.
			Assert.Equal(1, r2t[9]);
			Assert.Equal(new[] { 9u, 0x11223344u, 5u, 1u, 0x100u, 0x300u }, new[] { U32(r2t, 16), U32(r2t, 20), U32(r2t, 24), U32(r2t, 36), U32(r2t, 40), U32(r2t, 44) });
			// R2T carries no data segment, so only the 48-byte header is written.
			Assert.Equal(48, r2t.Length);
		}

		[Fact]
		public void ScsiWriteCommandAndDataOutParse()
		{
			var stream = new MemoryStream(Hex(
				// WRITE(10) with 4 bytes of immediate data: F W ATTR=Simple, LUN 1, ITT 7, length 0x200, CmdSN 2, ExpStatSN 3
				"01a10000 00000004 0001000000000000 00000007 00000200 00000002 00000003 2a000000001000000100000000000000 deadbeef" +
				// Data-Out: F, LUN 1, ITT 7, TTT 0x11223344, ExpStatSN 3, DataSN 1, offset 0x100, 2 bytes + padding
				"05800000 00000002 0001000000000000 00000007 11223344 00000000 00000003 00000000 00000001 00000100 00000000 cafe0000"));

			// 0xa1 in the command is the Final and Write bits plus task attribute 1 (Simple). The
			// 16-byte CDB follows at offset 32, and the immediate data follows the header.
			var cmd = Assert.IsType<SCSIRequest>(BasicHeaderSegment.FromStream(stream));
			Assert.True(cmd.Final && cmd.Write && !cmd.Read);
			Assert.Equal(Enums.SCSITaskAttribute.Simple, cmd.TaskAttribute);
			Assert.Equal(new ulong[] { 0x0001000000000000, 7, 0x200, 2, 3 }, new ulong[] { cmd.LUN, cmd.InitiatorTaskTag, cmd.ExpectedDataTransferLength, cmd.CmdSN, cmd.ExpStatSN });
			Assert.Equal(Hex("2a000000001000000100000000000000"), cmd.CDB);
			Assert.Equal(Hex("deadbeef"), cmd.DataSegment);

			var dataOut = Assert.IsType<SCSIDataOut>(BasicHeaderSegment.FromStream(stream));
			Assert.Equal(new ulong[] { 0x0001000000000000, 7, 0x11223344, 3, 1, 0x100 }, new ulong[] { dataOut.LUN, dataOut.InitiatorTaskTag, dataOut.TargetTransferTag, dataOut.ExpStatSN, dataOut.DataSN, dataOut.BufferOffset });
			// The Data-Out segment is 2 bytes plus 2 bytes of padding. Reaching the end of the
			// stream shows the padding was skipped.
			Assert.Equal(Hex("cafe"), dataOut.DataSegment);
			Assert.Equal(stream.Length, stream.Position);
		}

		[Fact]
		public void BufferManagerNamesMissingPartsThenJoinsTheBuffer()
		{
			var buffer = new BufferManager(12);
			buffer.AddBuffer(new byte[] { 6, 7, 8, 9 }, 6, 4);
			buffer.AddBuffer(new byte[] { 0, 1, 2 }, 0, 3);
			Assert.Equal(new[] { "3+3", "10+2" }, buffer.GetMissingParts().Select(p => p.Offset + "+" + p.Length));
			Assert.Null(buffer.GetFullBuffer());

			buffer.AddBuffer(new byte[] { 2, 3, 4, 5 }, 2, 4); // overlaps the first part
			buffer.AddBuffer(new byte[] { 10, 11 }, 10, 2);
			Assert.Empty(buffer.GetMissingParts());
			Assert.Equal(Enumerable.Range(0, 12).Select(i => (byte) i), buffer.GetFullBuffer());
		}
	}
}
