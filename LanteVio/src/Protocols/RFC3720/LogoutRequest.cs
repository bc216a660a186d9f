/*
 * Maps a logout request's reason and connection ID to and from the opcode blocks; sequence numbers
 * are handled by Request.
 */
using System;

namespace LanteVio.Protocols.RFC3720
{
	public class LogoutRequest : Request
	{
		ushort _CID;
		Enums.LogoutReason _Reason;

		public LogoutRequest(Info info, byte[] opcodeData1, byte[] opcodeData2, byte[] opcodeData3, byte[] dataSegment) : base(info, opcodeData3, dataSegment)
		{
			// The reason byte is header byte 1 with the F bit already masked off. It is cast
			// without a range check, so undefined values are kept as plain numbers.
			_Reason = (Enums.LogoutReason) opcodeData1[0];
			// CID is big-endian at header bytes 20-21.
			_CID = BitConverter.ToUInt16(new byte[] { opcodeData3[1], opcodeData3[0] }, 0);
		}

		public ushort CID { get { return _CID; } set { _CID = value; } }
		public Enums.LogoutReason Reason { get { return _Reason; } set { _Reason = value; } }

		protected override byte[] GetOpcodeData1()
		{
			byte[] opcodeData1 = new byte[3];
			opcodeData1[0] = (byte) _Reason;
			return opcodeData1;
		}
		protected override byte[] GetOpcodeData2()
		{
			byte[] opcodeData2 = new byte[8];
			return opcodeData2;
		}
		protected override byte[] GetOpcodeData3Part()
		{
			byte[] opcodeData3 = new byte[28];
			opcodeData3[0] = (byte) (_CID >> 8);
			opcodeData3[1] = (byte) (_CID);
			return opcodeData3;
		}
	}
}
