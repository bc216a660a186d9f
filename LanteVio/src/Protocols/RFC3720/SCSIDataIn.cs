/*
 * Holds the fields of an outgoing data PDU and lays them out in the header sections that the base
 * classes assemble. Data is the data segment itself. The class has only a parameterless
 * constructor, so it is built and serialized, never parsed. A status, when set, travels in the
 * same PDU with its flag, and Response fills the sequence numbers into the gap left at opcodeData3
 * indexes 4 to 15.
 */
namespace LanteVio.Protocols.RFC3720
{
	public class SCSIDataIn : Response
	{
		Enums.BufferState _BufferState;
		Enums.SAM2Status _Status = Enums.SAM2Status.None; //None: the S bit is not set, no status in this PDU
		ulong _LUN;
		uint _TargetTransferTag;
		uint _DataSN;
		uint _BufferOffset;
		uint _ResidualCount;
		public SCSIDataIn() { }

		public Enums.BufferState BufferState { get { return _BufferState; } set { _BufferState = value; } }
		public Enums.SAM2Status Status { get { return _Status; } set { _Status = value; } }
		public ulong LUN { get { return _LUN; } set { _LUN = value; } }
		public uint TargetTransferTag { get { return _TargetTransferTag; } set { _TargetTransferTag = value; } }
		public uint DataSN { get { return _DataSN; } set { _DataSN = value; } }
		public uint BufferOffset { get { return _BufferOffset; } set { _BufferOffset = value; } }
		public uint ResidualCount { get { return _ResidualCount; } set { _ResidualCount = value; } }
		public byte[] Data { get { return DataSegment; } set { DataSegment = value; } }

		protected override byte[] GetOpcodeData1()
		{
			//0     .       A       0       0       0       O       U       S
			//2     Status or Reserved
			byte[] opcodeData1 = new byte[3];
			// Overflow sets 0x04, Underflow 0x02, and any status but None sets 0x01. Underflow
			// with a status gives 0x03; Overflow without one gives 0x04.
			opcodeData1[0] = (byte) ((_BufferState == Enums.BufferState.Overflow ? 0x04 : 0) | (_BufferState == Enums.BufferState.Underflow ? 0x02 : 0) | (_Status != Enums.SAM2Status.None ? 0x01 : 0));
			// The status byte stays 0 while Status is None, matching the cleared flag.
			if (_Status != Enums.SAM2Status.None) opcodeData1[2] = (byte) _Status;
			return opcodeData1;
		}
		protected override byte[] GetOpcodeData2()
		{
			byte[] opcodeData2 = new byte[8];
			// Written most significant byte first; LUN 0x0001000000000000 puts 0x01 at index 1 and
			// zeros everywhere else.
			opcodeData2[0] = (byte) (_LUN >> 56);
			opcodeData2[1] = (byte) (_LUN >> 48);
			opcodeData2[2] = (byte) (_LUN >> 40);
			opcodeData2[3] = (byte) (_LUN >> 32);
			opcodeData2[4] = (byte) (_LUN >> 24);
			opcodeData2[5] = (byte) (_LUN >> 16);
			opcodeData2[6] = (byte) (_LUN >> 8);
			opcodeData2[7] = (byte) (_LUN);
			return opcodeData2;
		}
		protected override byte[] GetOpcodeData3Part()
		{
			//20-23 Target Transfer Tag
			//36-39 DataSN
			//40-43 Buffer Offset
			//44-47 Residual Count
			byte[] opcodeData3 = new byte[28];
			// Index is header byte minus 20, so the tag at 20 starts at index 0 and DataSN at 36
			// starts at index 16. Indexes 4 to 15 stay zero here for the base class.
			opcodeData3[0] = (byte) (_TargetTransferTag >> 24);
			opcodeData3[1] = (byte) (_TargetTransferTag >> 16);
			opcodeData3[2] = (byte) (_TargetTransferTag >> 8);
			opcodeData3[3] = (byte) (_TargetTransferTag);
			opcodeData3[16] = (byte) (_DataSN >> 24);
			opcodeData3[17] = (byte) (_DataSN >> 16);
			opcodeData3[18] = (byte) (_DataSN >> 8);
			opcodeData3[19] = (byte) (_DataSN);
			// BufferOffset 65536 gives 00 01 00 00 at indexes 20 to 23.
			opcodeData3[20] = (byte) (_BufferOffset >> 24);
			opcodeData3[21] = (byte) (_BufferOffset >> 16);
			opcodeData3[22] = (byte) (_BufferOffset >> 8);
			opcodeData3[23] = (byte) (_BufferOffset);
			opcodeData3[24] = (byte) (_ResidualCount >> 24);
			opcodeData3[25] = (byte) (_ResidualCount >> 16);
			opcodeData3[26] = (byte) (_ResidualCount >> 8);
			opcodeData3[27] = (byte) (_ResidualCount);
			return opcodeData3;
		}
	}
}
