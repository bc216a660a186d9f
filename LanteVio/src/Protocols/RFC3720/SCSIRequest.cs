/*
 * Parses and rebuilds a SCSI command request. The constructor decodes the read and write flags,
 * the task attribute, the LUN, the expected transfer length and a 16-byte CDB from the header
 * sections, and the GetOpcodeData overrides write them back to the same places. opcodeData3 and
 * the data segment also go to the Request base.
 */
using System;

namespace LanteVio.Protocols.RFC3720
{
	public class SCSIRequest : Request
	{
		bool _Read;
		bool _Write;
		Enums.SCSITaskAttribute _TaskAttribute;
		ulong _LUN;
		uint _ExpectedDataTransferLength;
		byte[] _CDB;

		/// <summary>
		/// opcodeData3 must hold at least 28 bytes, since the CDB is read from indexes 12 to 27,
		/// which are header bytes 32 to 47.
		/// </summary>
		public SCSIRequest(Info info, byte[] opcodeData1, byte[] opcodeData2, byte[] opcodeData3, byte[] dataSegment) : base(info, opcodeData3, dataSegment)
		{
			//0     .       R       W       .       .       ATTR
			//8-15  LUN
			//20-23 Expected Data Transfer Length
			//32-47 SCSI Command Descriptor Block (CDB)
			_Read = ((opcodeData1[0] & 0x40) == 0x40);
			// A flags byte of 0x41 gives Read true, Write false and attribute 1; both flags may be
			// set at once.
			_Write = ((opcodeData1[0] & 0x20) == 0x20);
			// Only the low three bits form the attribute, so the read and write bits don't leak
			// into it.
			_TaskAttribute = (Enums.SCSITaskAttribute) (opcodeData1[0] & 0x7);
			_LUN = BitConverter.ToUInt64(new byte[] { opcodeData2[7], opcodeData2[6], opcodeData2[5], opcodeData2[4], opcodeData2[3], opcodeData2[2], opcodeData2[1], opcodeData2[0] }, 0);
			_ExpectedDataTransferLength = BitConverter.ToUInt32(new byte[] { opcodeData3[3], opcodeData3[2], opcodeData3[1], opcodeData3[0] }, 0);
			_CDB = new byte[16];
			// The CDB is copied out, so later changes to the header buffer don't affect it.
			Buffer.BlockCopy(opcodeData3, 12, _CDB, 0, 16);
		}

		public bool Read { get { return _Read; } set { _Read = value; } }
		public bool Write { get { return _Write; } set { _Write = value; } }
		public Enums.SCSITaskAttribute TaskAttribute { get { return _TaskAttribute; } set { _TaskAttribute = value; } }
		public ulong LUN { get { return _LUN; } set { _LUN = value; } }
		public uint ExpectedDataTransferLength { get { return _ExpectedDataTransferLength; } set { _ExpectedDataTransferLength = value; } }
		public byte[] CDB { get { return _CDB; } set { _CDB = value; } }

		protected override byte[] GetOpcodeData1()
		{
			byte[] opcodeData1 = new byte[3];
			// The attribute is masked to three bits so it can't set the read or write flags.
			opcodeData1[0] = (byte) ((_Read ? 0x40 : 0) | (_Write ? 0x20 : 0) | ((byte) _TaskAttribute & 0x7));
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
			byte[] opcodeData3 = new byte[28];
			opcodeData3[0] = (byte) (_ExpectedDataTransferLength >> 24);
			opcodeData3[1] = (byte) (_ExpectedDataTransferLength >> 16);
			opcodeData3[2] = (byte) (_ExpectedDataTransferLength >> 8);
			opcodeData3[3] = (byte) (_ExpectedDataTransferLength);
			// A CDB shorter than 16 bytes leaves the rest zero, a longer one is cut at 16, and
			// null leaves all 16 zero.
			if (_CDB != null) Buffer.BlockCopy(_CDB, 0, opcodeData3, 12, Math.Min(_CDB.Length, 16));
			return opcodeData3;
		}
	}
}
