/*
 * Parses and rebuilds a data request. The constructor reads the LUN, target transfer tag, DataSN
 * and buffer offset out of the header sections and passes opcodeData3 and the data segment on to
 * the Request base. The GetOpcodeData overrides write the same fields back at the same positions,
 * and the flags section goes out as three zero bytes.
 */
using System;

namespace LanteVio.Protocols.RFC3720
{
	public class SCSIDataOut : Request
	{
		ulong _LUN;
		uint _TargetTransferTag;
		uint _DataSN;
		uint _BufferOffset;

		/// <summary>
		/// opcodeData2 must hold at least 8 bytes and opcodeData3 at least 24; shorter arrays throw
		/// IndexOutOfRangeException.
		/// </summary>
		public SCSIDataOut(Info info, byte[] opcodeData1, byte[] opcodeData2, byte[] opcodeData3, byte[] dataSegment) : base(info, opcodeData3, dataSegment)
		{
			//8-15  LUN
			//20-23 Target Transfer Tag
			//36-39 DataSN
			//40-43 Buffer Offset
			_LUN = BitConverter.ToUInt64(new byte[] { opcodeData2[7], opcodeData2[6], opcodeData2[5], opcodeData2[4], opcodeData2[3], opcodeData2[2], opcodeData2[1], opcodeData2[0] }, 0);
			// Each field's bytes are reversed so that BitConverter, on a little-endian machine,
			// yields the big-endian value; 00 00 00 07 at indexes 0 to 3 gives tag 7.
			_TargetTransferTag = BitConverter.ToUInt32(new byte[] { opcodeData3[3], opcodeData3[2], opcodeData3[1], opcodeData3[0] }, 0);
			_DataSN = BitConverter.ToUInt32(new byte[] { opcodeData3[19], opcodeData3[18], opcodeData3[17], opcodeData3[16] }, 0);
			_BufferOffset = BitConverter.ToUInt32(new byte[] { opcodeData3[23], opcodeData3[22], opcodeData3[21], opcodeData3[20] }, 0);
		}

		public ulong LUN { get { return _LUN; } set { _LUN = value; } }
		public uint TargetTransferTag { get { return _TargetTransferTag; } set { _TargetTransferTag = value; } }
		public uint DataSN { get { return _DataSN; } set { _DataSN = value; } }
		public uint BufferOffset { get { return _BufferOffset; } set { _BufferOffset = value; } }

		protected override byte[] GetOpcodeData1()
		{
			// No flag bits or other bytes are set in this section.
			return new byte[3];
		}
		protected override byte[] GetOpcodeData2()
		{
			byte[] opcodeData2 = new byte[8];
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
			// Indexes 4 to 15 and 24 to 27 are left zero by this method.
			byte[] opcodeData3 = new byte[28];
			opcodeData3[0] = (byte) (_TargetTransferTag >> 24);
			opcodeData3[1] = (byte) (_TargetTransferTag >> 16);
			opcodeData3[2] = (byte) (_TargetTransferTag >> 8);
			opcodeData3[3] = (byte) (_TargetTransferTag);
			opcodeData3[16] = (byte) (_DataSN >> 24);
			opcodeData3[17] = (byte) (_DataSN >> 16);
			opcodeData3[18] = (byte) (_DataSN >> 8);
			opcodeData3[19] = (byte) (_DataSN);
			opcodeData3[20] = (byte) (_BufferOffset >> 24);
			opcodeData3[21] = (byte) (_BufferOffset >> 16);
			opcodeData3[22] = (byte) (_BufferOffset >> 8);
			opcodeData3[23] = (byte) (_BufferOffset);
			return opcodeData3;
		}
	}
}
