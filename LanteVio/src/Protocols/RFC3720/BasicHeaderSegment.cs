/*
 * Converts iSCSI PDUs between objects and the wire layout: a 48-byte basic header segment, an
 * optional data segment and padding. ToStream asks the subclass for three opcode-specific byte
 * blocks through the abstract GetOpcodeData methods, surrounds them with the common fields and
 * writes one buffer. FromStream does the reverse: it slices the same three blocks out of the
 * header and passes them, with an Info, to the subclass constructor chosen by opcode. Both
 * directions signal malformed input with InvalidCommandException.
 */
using System;
using System.IO;

namespace LanteVio.Protocols.RFC3720
{
	public abstract class BasicHeaderSegment
	{
		/// <summary>
		/// Carries the immediate flag, final flag and task tag from FromStream into the subclass
		/// constructors, which hand it on to the protected base constructor.
		/// </summary>
		public class Info
		{
			bool _ImmediateDelivery;
			bool _Final;
			uint _InitiatorTaskTag;
			public Info(bool immediateDelivery, bool final, uint initiatorTaskTag)
			{
				_ImmediateDelivery = immediateDelivery;
				_Final = final;
				_InitiatorTaskTag = initiatorTaskTag;
			}
			public bool ImmediateDelivery { get { return _ImmediateDelivery; } }
			public bool Final { get { return _Final; } }
			public uint InitiatorTaskTag { get { return _InitiatorTaskTag; } }
		}
		public enum Opcode
		{
			// Initiator Opcodes
			Nop = 0x00,	// NOP-Out
			SCSICommand = 0x01,	// SCSI Command (encapsulating a SCSI Command Descriptor Block)
			SCSITaskManagementFunctionRequest = 0x02,	// SCSI Task Management Function Request
			LoginRequest = 0x03,	// Login Request
			TextRequest = 0x04,	// Text Request
			SCSIDataOut = 0x05,	// SCSI Data (write)
			LogoutRequest = 0x06,	// Logout Request
			SnackRequest = 0x10,	// SNACK Request

			// Target Opcodes
			NopIn = 0x20,	// NOP-In
			SCSIResponse = 0x21,	// SCSI Response (contains SCSI status and possibly sense information or other response information)
			SCSITaskManagementFunctionResponse = 0x22,	// SCSI Task Management Function Response
			LoginResponse = 0x23,	//Login Response
			TextResponse = 0x24,	// Text Response
			SCSIDataIn = 0x25,	// SCSI Data (read)
			LogoutResponse = 0x26,	// Logout Response
			ReadyToTransfer = 0x31,	// Ready To Transfer (R2T)
			AsynchronousMessage = 0x32,	// Asynchronous Message
			Reject = 0x3F,	// Reject
		}
		const int bhsLength = 48;

		bool _ImmediateDelivery;
		bool _Final;
		uint _InitiatorTaskTag;
		byte[] _DataSegment;

		/// <summary>
		/// The three blocks are the header bytes that are not common fields: bytes 1-3 (with the F
		/// bit masked off), bytes 8-15, and bytes 20-47, that is 3, 8 and 28 bytes.
		/// </summary>
		protected abstract byte[] GetOpcodeData1();
		protected abstract byte[] GetOpcodeData2();
		protected abstract byte[] GetOpcodeData3();

		/// <summary>
		/// Leaves every field at its default, for PDUs that are filled in through properties before
		/// ToStream.
		/// </summary>
		protected BasicHeaderSegment() { } //should only be called from derived classes.
		protected BasicHeaderSegment(Info info, byte[] dataSegment)
		{
			_ImmediateDelivery = info.ImmediateDelivery;
			_Final = info.Final;
			_InitiatorTaskTag = info.InitiatorTaskTag;
			_DataSegment = dataSegment;
		}

		public bool ImmediateDelivery { get { return _ImmediateDelivery; } set { _ImmediateDelivery = value; } }
		public bool Final { get { return _Final; } set { _Final = value; } }
		public uint InitiatorTaskTag { get { return _InitiatorTaskTag; } set { _InitiatorTaskTag = value; } }
		public byte[] DataSegment { get { return _DataSegment; } set { _DataSegment = value; } }
		protected byte[] GetDataSegment() { return _DataSegment; }

		/// <summary>
		/// Fills the whole buffer, looping because Stream.Read can return fewer bytes than asked;
		/// returns false if the stream ends first.
		/// </summary>
		static bool Read(Stream stream, byte[] buffer)
		{
			int offset = 0;
			while (offset < buffer.Length) {
				int read = stream.Read(buffer, offset, buffer.Length - offset);
				if (read <= 0) {
					return false;
				}
				offset += read;
			}
			return true;
		}

		public void ToStream(Stream stream)
		{
			// Each matching type check overwrites opcode, so a type with no check here keeps 0.
			byte opcode = 0;
			if (this is LoginRequest) opcode = (byte) Opcode.LoginRequest;
			if (this is TextRequest) opcode = (byte) Opcode.TextRequest;
			if (this is LogoutRequest) opcode = (byte) Opcode.LogoutRequest;
			if (this is SCSIRequest) opcode = (byte) Opcode.SCSICommand;
			if (this is LoginResponse) opcode = (byte) Opcode.LoginResponse;
			if (this is TextResponse) opcode = (byte) Opcode.TextResponse;
			if (this is LogoutResponse) opcode = (byte) Opcode.LogoutResponse;
			if (this is SCSIDataIn) opcode = (byte) Opcode.SCSIDataIn;
			if (this is SCSIResponse) opcode = (byte) Opcode.SCSIResponse;
			if (this is TaskManagementFunctionResponse) opcode = (byte) Opcode.SCSITaskManagementFunctionResponse;
			if (this is ReadyToTransfer) opcode = (byte) Opcode.ReadyToTransfer;

			byte totalAHSLength = 0; //not used: PartialSCSIDataPDU; ACA; Asynchronous SCSI event sense data

			//      7               6               5               4               3               2               1           0
			//0     .               I               FUNCTION OPCODE
			//1     F               R/R             R/W             FUNCTION-SPECIFIC FIELD (32 bit)
			//2     Reserved                                                DATASEGMENT-PAD
			//3
			//4     TOTAL AHS LENGTH
			//5     DATA SEGMENT LENGTH (optional)
			//6     DATA SEGMENT LENGTH (optional)
			//7     DATA SEGMENT LENGTH (optional)
			byte[] opcodeData1 = GetOpcodeData1();
			byte[] opcodeData2 = GetOpcodeData2();
			byte[] opcodeData3 = GetOpcodeData3();
			byte[] dataSegment = GetDataSegment();
			
			// Each block must be non-null and at least as long as its slot; longer blocks are
			// accepted, but only their first 3, 8 or 28 bytes are written.
			InvalidCommandException.Throw(opcodeData1 == null);
			InvalidCommandException.Throw(opcodeData2 == null);
			InvalidCommandException.Throw(opcodeData3 == null);
			if (dataSegment == null) dataSegment = new byte[0];
			InvalidCommandException.Throw(opcodeData1.Length < 3);
			InvalidCommandException.Throw(opcodeData2.Length < 8);
			InvalidCommandException.Throw(opcodeData3.Length < 28);

			// The PDU is assembled in memory and then written with a single Write followed by
			// Flush.
			MemoryStream memoryStream = new MemoryStream();
			// Byte 0 keeps the 6-bit opcode and sets 0x40 for immediate delivery; byte 1 puts the
			// final flag in bit 0x80 above the low 7 bits of opcodeData1[0].
			memoryStream.WriteByte((byte)((opcode & 0x3F) | (_ImmediateDelivery ? 0x40 : 0)));
			memoryStream.WriteByte((byte)((opcodeData1[0] & 0x7F) | (_Final ? 0x80 : 0)));
			memoryStream.WriteByte(opcodeData1[1]);
			memoryStream.WriteByte(opcodeData1[2]);
			memoryStream.WriteByte(totalAHSLength);
			// The data segment length is written as a 24-bit big-endian value in bytes 5-7; any
			// length bits above 24 are dropped.
			memoryStream.WriteByte((byte)((dataSegment.Length >> 16) & 0xff));
			memoryStream.WriteByte((byte)((dataSegment.Length >> 8) & 0xff));
			memoryStream.WriteByte((byte)(dataSegment.Length & 0xff));
			memoryStream.Write(opcodeData2, 0, 8);
			// The task tag goes big-endian into bytes 16-19, giving 1+3+1+3+8+4+28 = 48 header
			// bytes in all.
			memoryStream.WriteByte((byte)((_InitiatorTaskTag >> 24) & 0xff));
			memoryStream.WriteByte((byte)((_InitiatorTaskTag >> 16) & 0xff));
			memoryStream.WriteByte((byte)((_InitiatorTaskTag >> 8) & 0xff));
			memoryStream.WriteByte((byte)((_InitiatorTaskTag >> 0) & 0xff));
			memoryStream.Write(opcodeData3, 0, 28);
			memoryStream.Write(dataSegment, 0, dataSegment.Length);
			// Data is zero-padded to a multiple of 4: a 5-byte segment gets 3 pad bytes and a
			// 4-byte segment gets none.
			if (dataSegment.Length % 4 != 0) {
				memoryStream.Write(new byte[4], 0, 4 - (dataSegment.Length % 4));
			}
			byte[] data = memoryStream.ToArray();
			stream.Write(data, 0, data.Length);
			stream.Flush();
		}
		public static BasicHeaderSegment FromStream(Stream stream)
		{
			byte[] bhs = new byte[bhsLength];
			// End of input before a full header yields null rather than an exception.
			if (!Read(stream, bhs)) return null;

			bool immediateDelivery = ((bhs[0] & 0x40) == 0x40);
			byte opcode = (byte) (bhs[0] & 0x3F);

			bool final = ((bhs[1] & 0x80) == 0x80);
			byte[] opcodeData1 = { (byte) (bhs[1] & 0x7F), bhs[2], bhs[3] };

			byte totalAHSLength = bhs[4];
			// The three big-endian length bytes are reversed into a little-endian array with a
			// zero high byte for BitConverter, so on a little-endian machine bytes 00 01 02 give
			// 258.
			var dataSegmentLength = BitConverter.ToUInt32(new byte[] { bhs[7], bhs[6], bhs[5], 0 }, 0);

			byte[] opcodeData2 = new byte[8];
			Buffer.BlockCopy(bhs, 8, opcodeData2, 0, 8);

			// The same reversal reads the 4-byte task tag at header bytes 16-19.
			var initiatorTaskTag = BitConverter.ToUInt32(new byte[] { bhs[19], bhs[18], bhs[17], bhs[16] }, 0);

			//20,21,22[23] We skip targetTaskTag
			//[24],25[,26,27] We skip target time2
			//28,29,30[31] We skip target expected R2T

			byte[] opcodeData3 = new byte[28];
			Buffer.BlockCopy(bhs, 20, opcodeData3, 0, 28);

			// TotalAHSLength counts 4-byte words, so a value of 2 reads and discards 8 bytes.
			byte[] additionalHeaderSegments = new byte[totalAHSLength * 4];
			if (additionalHeaderSegments.Length > 0) InvalidCommandException.Throw(!Read(stream, additionalHeaderSegments));

			byte[] dataSegment = new byte[dataSegmentLength];
			if (dataSegment.Length > 0) {
				InvalidCommandException.Throw(!Read(stream, dataSegment));
			}
			// Padding after the data segment is read into a throwaway array so the stream ends up
			// at the next PDU.
			if (dataSegmentLength % 4 != 0) { //pad the data
				InvalidCommandException.Throw(!Read(stream, new byte[4 - ((int) dataSegmentLength % 4)]));
			}
			// The opcode is checked only after every byte of the PDU has been consumed, so a
			// rejected PDU still leaves the stream at the start of the next one.
			InvalidCommandException.Throw(!Enum.IsDefined(typeof(Opcode), (Opcode) opcode));
			Info info = new Info(immediateDelivery, final, initiatorTaskTag);
			// Opcodes that are defined but have no case here fall through to the exception below.
			switch ((Opcode) opcode) {
				case Opcode.SCSITaskManagementFunctionRequest:
					return new TaskManagementFunctionRequest(info, opcodeData1, opcodeData2, opcodeData3, dataSegment);
				case Opcode.LoginRequest:
					return new LoginRequest(info, opcodeData1, opcodeData2, opcodeData3, dataSegment);
				case Opcode.TextRequest:
					return new TextRequest(info, opcodeData1, opcodeData2, opcodeData3, dataSegment);
				case Opcode.LogoutRequest:
					return new LogoutRequest(info, opcodeData1, opcodeData2, opcodeData3, dataSegment);
				case Opcode.SCSICommand:
					return new SCSIRequest(info, opcodeData1, opcodeData2, opcodeData3, dataSegment);
				case Opcode.LoginResponse:
					return new LoginResponse(info, opcodeData1, opcodeData2, opcodeData3, dataSegment);
				case Opcode.TextResponse:
					return new TextResponse(info, opcodeData1, opcodeData2, opcodeData3, dataSegment);
				case Opcode.LogoutResponse:
					return new LogoutResponse(info, opcodeData1, opcodeData2, opcodeData3, dataSegment);
				case Opcode.SCSIDataOut:
					return new SCSIDataOut(info, opcodeData1, opcodeData2, opcodeData3, dataSegment);
			}
			throw new InvalidCommandException();
		}
	}
}
