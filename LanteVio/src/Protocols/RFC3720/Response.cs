/*
 * Shared base for responses; it owns the three sequence numbers at opcodeData3 indexes 4 to 15,
 * which are header bytes 24 to 35. The constructor reads them most significant byte first, and
 * GetOpcodeData3 writes them over whatever the subclass's part left there.
 */
using System;

namespace LanteVio.Protocols.RFC3720
{
	public abstract class Response : BasicHeaderSegment
	{
		uint _StatSN;
		uint _ExpCmdSN;
		uint _MaxCmdSN;
		public Response() { }
		public Response(Info info, byte[] opcodeData3, byte[] dataSegment) : base(info, dataSegment)
		{
			// The four bytes are reversed so that BitConverter, on a little-endian machine, reads
			// the big-endian field; 00 00 01 02 at indexes 4 to 7 gives StatSN 258.
			_StatSN = BitConverter.ToUInt32(new byte[] { opcodeData3[7], opcodeData3[6], opcodeData3[5], opcodeData3[4] }, 0);
			_ExpCmdSN = BitConverter.ToUInt32(new byte[] { opcodeData3[11], opcodeData3[10], opcodeData3[9], opcodeData3[8] }, 0);
			_MaxCmdSN = BitConverter.ToUInt32(new byte[] { opcodeData3[15], opcodeData3[14], opcodeData3[13], opcodeData3[12] }, 0);
		}

		public uint StatSN { get { return _StatSN; } set { _StatSN = value; } }
		public uint ExpCmdSN { get { return _ExpCmdSN; } set { _ExpCmdSN = value; } }
		public uint MaxCmdSN { get { return _MaxCmdSN; } set { _MaxCmdSN = value; } }

		protected abstract byte[] GetOpcodeData3Part();
		protected override byte[] GetOpcodeData3()
		{
			// The subclass's part must be at least 16 bytes long, and anything it puts at 4 to 15
			// is overwritten.
			byte[] opcodeData3 = GetOpcodeData3Part();
			opcodeData3[4] = (byte) (_StatSN >> 24);
			opcodeData3[5] = (byte) (_StatSN >> 16);
			opcodeData3[6] = (byte) (_StatSN >> 8);
			opcodeData3[7] = (byte) (_StatSN);
			opcodeData3[8] = (byte) (_ExpCmdSN >> 24);
			opcodeData3[9] = (byte) (_ExpCmdSN >> 16);
			opcodeData3[10] = (byte) (_ExpCmdSN >> 8);
			opcodeData3[11] = (byte) (_ExpCmdSN);
			opcodeData3[12] = (byte) (_MaxCmdSN >> 24);
			opcodeData3[13] = (byte) (_MaxCmdSN >> 16);
			opcodeData3[14] = (byte) (_MaxCmdSN >> 8);
			opcodeData3[15] = (byte) (_MaxCmdSN);
			return opcodeData3;
		}
	}
}
