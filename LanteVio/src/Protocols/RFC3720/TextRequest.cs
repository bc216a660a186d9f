/*
 * Decodes and encodes an iSCSI Text Request (RFC 3720). The constructor passes opcodeData3 and the
 * data segment to Request, then reads the continue flag, LUN and target transfer tag from the
 * three slices. The overrides write these back most significant byte first into new 3-, 8- and
 * 28-byte arrays. The text itself lives only in the data segment and is reached as key/value pairs
 * through DataSegmentHelper.
 */
using System;
using System.Collections.Generic;

namespace LanteVio.Protocols.RFC3720
{
	public class TextRequest : Request
	{
		bool _Continue;
		ulong _LUN;
		uint _TargetTransferTag;

		public TextRequest(Info info, byte[] opcodeData1, byte[] opcodeData2, byte[] opcodeData3, byte[] dataSegment) : base(info, opcodeData3, dataSegment)
		{
			//0     .       C       Reserved
			//8-15  LUN
			//20-23 Target Transfer Tag
			_Continue = ((opcodeData1[0] & 0x40) == 0x40);
			_LUN = BitConverter.ToUInt64(new byte[] { opcodeData2[7], opcodeData2[6], opcodeData2[5], opcodeData2[4], opcodeData2[3], opcodeData2[2], opcodeData2[1], opcodeData2[0] }, 0);
			_TargetTransferTag = BitConverter.ToUInt32(new byte[] { opcodeData3[3], opcodeData3[2], opcodeData3[1], opcodeData3[0] }, 0);
		}

		public bool Continue { get { return _Continue; } set { _Continue = value; } }
		public ulong LUN { get { return _LUN; } set { _LUN = value; } }
		public uint TargetTransferTag { get { return _TargetTransferTag; } set { _TargetTransferTag = value; } }
		/// <summary>
		/// Both directions go through DataSegment. Reading parses it with DataSegmentHelper on each
		/// call, and assigning replaces the whole data segment with the encoded pairs.
		/// </summary>
		public IEnumerable<KeyValuePair<string, string>> KeyValuePairs { get { return DataSegmentHelper.GetKeyValuePairs(DataSegment); } set { DataSegment = DataSegmentHelper.GetBytes(value); } }

		protected override byte[] GetOpcodeData1()
		{
			byte[] opcodeData1 = new byte[3];
			// Only the C bit (0x40) is written; every other bit of this byte goes out as zero,
			// whatever the received byte held.
			opcodeData1[0] = (byte) (_Continue ? 0x40 : 0);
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
			// Index 0 of this slice is header byte 20 by the layout above; everything past index 3
			// stays zero.
			byte[] opcodeData3 = new byte[28];
			opcodeData3[0] = (byte) (_TargetTransferTag >> 24);
			opcodeData3[1] = (byte) (_TargetTransferTag >> 16);
			opcodeData3[2] = (byte) (_TargetTransferTag >> 8);
			opcodeData3[3] = (byte) (_TargetTransferTag);
			return opcodeData3;
		}
	}
}
