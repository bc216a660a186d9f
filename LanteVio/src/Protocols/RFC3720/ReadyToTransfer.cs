/*
 * Builds a ready-to-transfer PDU for sending. Its fields are set through properties and packed
 * into the three opcode blocks when ToStream runs. FromStream has no case for this opcode, so the
 * class offers only a parameterless constructor.
 */
namespace LanteVio.Protocols.RFC3720
{
	public class ReadyToTransfer : Response
	{
		ulong _LUN;
		uint _TargetTransferTag;
		uint _R2TSN;
		uint _Offset;
		uint _DesiredDataTransferLength;
		public ReadyToTransfer() { }

		public ulong LUN { get { return _LUN; } set { _LUN = value; } }
		public uint TargetTransferTag { get { return _TargetTransferTag; } set { _TargetTransferTag = value; } }
		public uint R2TSN { get { return _R2TSN; } set { _R2TSN = value; } }
		public uint Offset { get { return _Offset; } set { _Offset = value; } }
		public uint DesiredDataTransferLength { get { return _DesiredDataTransferLength; } set { _DesiredDataTransferLength = value; } }

		protected override byte[] GetOpcodeData1()
		{
			byte[] opcodeData1 = new byte[3];
			return opcodeData1;
		}
		protected override byte[] GetOpcodeData2()
		{
			byte[] opcodeData2 = new byte[8];
			// The full 64-bit LUN is written big-endian into header bytes 8-15, most significant
			// byte first.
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
			byte[] opcodeData3 = new byte[28];
			// The target transfer tag goes to header bytes 20-23; bytes 4-15 of this block stay
			// zero here.
			opcodeData3[0] = (byte) (_TargetTransferTag >> 24);
			opcodeData3[1] = (byte) (_TargetTransferTag >> 16);
			opcodeData3[2] = (byte) (_TargetTransferTag >> 8);
			opcodeData3[3] = (byte) (_TargetTransferTag);
			// R2TSN, Offset and DesiredDataTransferLength fill the last twelve bytes of the block,
			// header bytes 36-47, each as a big-endian 32-bit value.
			opcodeData3[16] = (byte) (_R2TSN >> 24);
			opcodeData3[17] = (byte) (_R2TSN >> 16);
			opcodeData3[18] = (byte) (_R2TSN >> 8);
			opcodeData3[19] = (byte) (_R2TSN);
			opcodeData3[20] = (byte) (_Offset >> 24);
			opcodeData3[21] = (byte) (_Offset >> 16);
			opcodeData3[22] = (byte) (_Offset >> 8);
			opcodeData3[23] = (byte) (_Offset);
			opcodeData3[24] = (byte) (_DesiredDataTransferLength >> 24);
			opcodeData3[25] = (byte) (_DesiredDataTransferLength >> 16);
			opcodeData3[26] = (byte) (_DesiredDataTransferLength >> 8);
			opcodeData3[27] = (byte) (_DesiredDataTransferLength);
			return opcodeData3;
		}
	}
}
