/*
 * Base class for initiator PDUs that adds the command sequence number and the expected status
 * sequence number. Both are read from and written to bytes 4-11 of the third opcode block.
 */
using System;

namespace LanteVio.Protocols.RFC3720
{
	public abstract class Request : BasicHeaderSegment
	{
		uint _CmdSN;
		uint _ExpStatSN;
		public Request() { }
		public Request(Info info, byte[] opcodeData3, byte[] dataSegment) : base(info, dataSegment)
		{
			// Bytes 4-7 and 8-11 of the block are header bytes 24-31; they are big-endian on the
			// wire and are reversed for BitConverter.
			_CmdSN = BitConverter.ToUInt32(new byte[] { opcodeData3[7], opcodeData3[6], opcodeData3[5], opcodeData3[4] }, 0);
			_ExpStatSN = BitConverter.ToUInt32(new byte[] { opcodeData3[11], opcodeData3[10], opcodeData3[9], opcodeData3[8] }, 0);
		}

		public uint CmdSN { get { return _CmdSN; } set { _CmdSN = value; } }
		public uint ExpStatSN { get { return _ExpStatSN; } set { _ExpStatSN = value; } }

		protected abstract byte[] GetOpcodeData3Part();
		protected override byte[] GetOpcodeData3()
		{
			// The subclass builds the rest of the block first, and bytes 4-11 are then
			// overwritten. The subclass must therefore return at least 12 bytes, and 28 for
			// ToStream to accept the block.
			byte[] opcodeData3 = GetOpcodeData3Part();
			opcodeData3[4] = (byte) (_CmdSN >> 24);
			opcodeData3[5] = (byte) (_CmdSN >> 16);
			opcodeData3[6] = (byte) (_CmdSN >> 8);
			opcodeData3[7] = (byte) (_CmdSN);
			opcodeData3[8] = (byte) (_ExpStatSN >> 24);
			opcodeData3[9] = (byte) (_ExpStatSN >> 16);
			opcodeData3[10] = (byte) (_ExpStatSN >> 8);
			opcodeData3[11] = (byte) (_ExpStatSN);
			return opcodeData3;
		}
	}
}
