/*
 * Builds a SCSI response PDU. The status, the response byte, the overflow and underflow flags for
 * the buffer and for the bidirectional read buffer, the residual counts and ExpDataSN all go into
 * the header. Sense data is framed in the data segment behind a two-byte length. The class has
 * only a parameterless constructor, and the Response base adds the sequence numbers.
 */
using System;

namespace LanteVio.Protocols.RFC3720
{
	public class SCSIResponse : Response
	{
		Enums.BufferState _BidirectionalReadBufferState;
		Enums.BufferState _BufferState;
		byte _Response;
		Enums.SAM2Status _Status;
		uint _ExpDataSN;
		uint _BidirectionalReadResidualCount;
		uint _ResidualCount;
		public SCSIResponse() { }

		public Enums.BufferState BidirectionalReadBufferState { get { return _BidirectionalReadBufferState; } set { _BidirectionalReadBufferState = value; } }
		public Enums.BufferState BufferState { get { return _BufferState; } set { _BufferState = value; } }
		public byte Response { get { return _Response; } set { _Response = value; } }
		public Enums.SAM2Status Status { get { return _Status; } set { _Status = value; } }
		public uint ExpDataSN { get { return _ExpDataSN; } set { _ExpDataSN = value; } }
		public uint BidirectionalReadResidualCount { get { return _BidirectionalReadResidualCount; } set { _BidirectionalReadResidualCount = value; } }
		public uint ResidualCount { get { return _ResidualCount; } set { _ResidualCount = value; } }
		public byte[] SenseData
		{
			get {
				// No segment, or one too short to hold the length, reads as no sense data.
				if (DataSegment == null || DataSegment.Length < 2) return null;
				// The big-endian stored length is capped by the bytes actually present, so a
				// segment of 00 05 followed by three bytes yields a 3-byte result.
				byte[] senseData = new byte[Math.Min((DataSegment[0] << 8) | DataSegment[1], DataSegment.Length - 2)];
				Buffer.BlockCopy(DataSegment, 2, senseData, 0, senseData.Length);
				return senseData;
			}
			set {
				//data segment: SenseLength (2 bytes), Sense Data
				if (value == null) { DataSegment = null; return; }
				byte[] dataSegment = new byte[value.Length + 2];
				// The length keeps only 16 bits; 70000 bytes of sense data are stored with length
				// 4464.
				dataSegment[0] = (byte) (value.Length >> 8);
				dataSegment[1] = (byte) (value.Length);
				Buffer.BlockCopy(value, 0, dataSegment, 2, value.Length);
				DataSegment = dataSegment;
			}
		}

		protected override byte[] GetOpcodeData1()
		{
			//0     1       Rsvd    Rsvd    o       u       O       U       Rsvd
			//1     Response
			//2     Status
			byte[] opcodeData1 = new byte[3];
			// 0x10 and 0x08 mark overflow and underflow of the bidirectional read buffer, 0x04 and
			// 0x02 those of the buffer; Underflow alone gives 0x02.
			opcodeData1[0] = (byte) ((_BidirectionalReadBufferState == Enums.BufferState.Overflow ? 0x10 : 0) | (_BidirectionalReadBufferState == Enums.BufferState.Underflow ? 0x08 : 0)
				| (_BufferState == Enums.BufferState.Overflow ? 0x04 : 0) | (_BufferState == Enums.BufferState.Underflow ? 0x02 : 0));
			opcodeData1[1] = _Response;
			// The status byte is written whatever its value.
			opcodeData1[2] = (byte) _Status;
			return opcodeData1;
		}
		protected override byte[] GetOpcodeData2()
		{
			// No LUN is kept, so the section is eight zero bytes.
			return new byte[8];
		}
		protected override byte[] GetOpcodeData3Part()
		{
			//36-39 ExpDataSN
			//40-43 Bidirectional Read Residual Count
			//44-47 Residual Count
			byte[] opcodeData3 = new byte[28];
			// Header byte minus 20 gives the index, so ExpDataSN at 36 lands at 16. Indexes 0 to
			// 15 are left zero, and the base class fills 4 to 15.
			opcodeData3[16] = (byte) (_ExpDataSN >> 24);
			opcodeData3[17] = (byte) (_ExpDataSN >> 16);
			opcodeData3[18] = (byte) (_ExpDataSN >> 8);
			opcodeData3[19] = (byte) (_ExpDataSN);
			opcodeData3[20] = (byte) (_BidirectionalReadResidualCount >> 24);
			opcodeData3[21] = (byte) (_BidirectionalReadResidualCount >> 16);
			opcodeData3[22] = (byte) (_BidirectionalReadResidualCount >> 8);
			opcodeData3[23] = (byte) (_BidirectionalReadResidualCount);
			opcodeData3[24] = (byte) (_ResidualCount >> 24);
			opcodeData3[25] = (byte) (_ResidualCount >> 16);
			opcodeData3[26] = (byte) (_ResidualCount >> 8);
			opcodeData3[27] = (byte) (_ResidualCount);
			return opcodeData3;
		}
	}
}
