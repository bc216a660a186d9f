/*
 * Maps a logout response's result code and two 16-bit timer values to and from the opcode blocks;
 * the parameterless constructor is for building a response to send.
 */
using System;

namespace LanteVio.Protocols.RFC3720
{
	public class LogoutResponse : Response
	{
		Enums.LogoutResponse _Response;
		ushort _Time2Wait;
		ushort _Time2Retain;
		public LogoutResponse() { }
		public LogoutResponse(Info info, byte[] opcodeData1, byte[] opcodeData2, byte[] opcodeData3, byte[] dataSegment) : base(info, opcodeData3, dataSegment)
		{
			// The response code is header byte 2, the second byte of the first block, cast without
			// a range check.
			_Response = (Enums.LogoutResponse) opcodeData1[1];
			// Offsets 20-23 of the third block are header bytes 40-43; each value is big-endian on
			// the wire and is reversed here for BitConverter.
			_Time2Wait = BitConverter.ToUInt16(new byte[] { opcodeData3[21], opcodeData3[20] }, 0);
			_Time2Retain = BitConverter.ToUInt16(new byte[] { opcodeData3[23], opcodeData3[22] }, 0);
		}

		public ushort Time2Wait { get { return _Time2Wait; } set { _Time2Wait = value; } }
		public ushort Time2Retain { get { return _Time2Retain; } set { _Time2Retain = value; } }
		public Enums.LogoutResponse Response { get { return _Response; } set { _Response = value; } }

		protected override byte[] GetOpcodeData1()
		{
			byte[] opcodeData1 = new byte[3];
			//1    Reserved   Response
			opcodeData1[1] = (byte) _Response;
			return opcodeData1;
		}
		protected override byte[] GetOpcodeData2()
		{
			return new byte[8];
		}
		protected override byte[] GetOpcodeData3Part()
		{
			//20-21 Time2Wait
			//22-23 Time2Retain
			byte[] opcodeData3 = new byte[28];
			// Written big-endian, so a Time2Wait of 0x0102 emits 0x01 and then 0x02.
			opcodeData3[20] = (byte) (_Time2Wait >> 8);
			opcodeData3[21] = (byte) (_Time2Wait);
			opcodeData3[22] = (byte) (_Time2Retain >> 8);
			opcodeData3[23] = (byte) (_Time2Retain);
			return opcodeData3;
		}
	}
}
