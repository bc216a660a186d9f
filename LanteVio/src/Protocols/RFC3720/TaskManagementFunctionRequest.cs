/*
 * Decodes and encodes the fields of an iSCSI Task Management Function Request header (RFC 3720).
 * The constructor gets the header already cut into three slices. It hands opcodeData3 and the data
 * segment to the Request base, then reads the function code, LUN, referenced task tag, RefCmdSN
 * and ExpDataSN from the slices. The properties expose these fields. The three overrides rebuild
 * slices of 3, 8 and 28 bytes from them, writing each multi-byte value most significant byte
 * first.
 */
using System;

namespace LanteVio.Protocols.RFC3720
{
	public class TaskManagementFunctionRequest : Request
	{
		byte _Function;
		ulong _LUN;
		uint _ReferencedTaskTag;
		uint _RefCmdSN;
		uint _ExpDataSN;

		public TaskManagementFunctionRequest(Info info, byte[] opcodeData1, byte[] opcodeData2, byte[] opcodeData3, byte[] dataSegment) : base(info, opcodeData3, dataSegment)
		{
			//0     1       Function
			//8-15  LUN
			//20-23 Referenced Task Tag
			//32-35 RefCmdSN
			//36-39 ExpDataSN
			_Function = (byte) (opcodeData1[0] & 0x7F);
			// The LUN arrives most significant byte first. The bytes are reversed so that
			// BitConverter, which reads in machine order, gives that value on a little-endian
			// machine: wire bytes 00 02 00 00 00 00 00 00 become 0x0002000000000000.
			_LUN = BitConverter.ToUInt64(new byte[] { opcodeData2[7], opcodeData2[6], opcodeData2[5], opcodeData2[4], opcodeData2[3], opcodeData2[2], opcodeData2[1], opcodeData2[0] }, 0);
			_ReferencedTaskTag = BitConverter.ToUInt32(new byte[] { opcodeData3[3], opcodeData3[2], opcodeData3[1], opcodeData3[0] }, 0);
			// By the layout above, opcodeData3 begins at header byte 20. So RefCmdSN (header bytes
			// 32-35) sits at indices 12-15, and ExpDataSN (36-39) at indices 16-19.
			_RefCmdSN = BitConverter.ToUInt32(new byte[] { opcodeData3[15], opcodeData3[14], opcodeData3[13], opcodeData3[12] }, 0);
			_ExpDataSN = BitConverter.ToUInt32(new byte[] { opcodeData3[19], opcodeData3[18], opcodeData3[17], opcodeData3[16] }, 0);
		}

		public byte Function { get { return _Function; } set { _Function = value; } }
		public ulong LUN { get { return _LUN; } set { _LUN = value; } }
		public uint ReferencedTaskTag { get { return _ReferencedTaskTag; } set { _ReferencedTaskTag = value; } }
		public uint RefCmdSN { get { return _RefCmdSN; } set { _RefCmdSN = value; } }
		public uint ExpDataSN { get { return _ExpDataSN; } set { _ExpDataSN = value; } }

		protected override byte[] GetOpcodeData1()
		{
			byte[] opcodeData1 = new byte[3];
			// This uses the same 0x7F mask as the constructor, so a Function above 127 loses its
			// top bit: 0x81 is written as 0x01.
			opcodeData1[0] = (byte) (_Function & 0x7F);
			return opcodeData1;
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
			// Only the three decoded fields are filled; indices 4-11 and 20-27 stay zero in this
			// array.
			byte[] opcodeData3 = new byte[28];
			opcodeData3[0] = (byte) (_ReferencedTaskTag >> 24);
			opcodeData3[1] = (byte) (_ReferencedTaskTag >> 16);
			opcodeData3[2] = (byte) (_ReferencedTaskTag >> 8);
			opcodeData3[3] = (byte) (_ReferencedTaskTag);
			opcodeData3[12] = (byte) (_RefCmdSN >> 24);
			opcodeData3[13] = (byte) (_RefCmdSN >> 16);
			opcodeData3[14] = (byte) (_RefCmdSN >> 8);
			opcodeData3[15] = (byte) (_RefCmdSN);
			opcodeData3[16] = (byte) (_ExpDataSN >> 24);
			opcodeData3[17] = (byte) (_ExpDataSN >> 16);
			opcodeData3[18] = (byte) (_ExpDataSN >> 8);
			opcodeData3[19] = (byte) (_ExpDataSN);
			return opcodeData3;
		}
	}
}
