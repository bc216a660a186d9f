/*
 * Reads and writes the login response fields carried in the three opcode blocks of the header. The
 * bit layout mirrors LoginRequest, except that header byte 3 carries the active version and the
 * third block carries the status class and detail. The parameterless constructor lets a response
 * be built through properties and then written with ToStream.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LanteVio.Protocols.RFC3720
{
	public class LoginResponse : Response
	{
		bool _Continue;
		Enums.Stage _CurrentStage;
		Enums.Stage _NextStage;
		byte _VersionMax;
		byte _VersionActive;
		ulong _ISID;
		ushort _TSIH;
		byte _StatusClass;
		byte _StatusDetail;

		/// <summary>
		/// Leaves every field at its default, so both stages are 0 and the status bytes are 0 until
		/// set.
		/// </summary>
		public LoginResponse() { }
		public LoginResponse(Info info, byte[] opcodeData1, byte[] opcodeData2, byte[] opcodeData3, byte[] dataSegment) : base(info, opcodeData3, dataSegment)
		{
			//0    .        T   C    Reserved           CSG        NSG
			//1    Version-max
			//2    Version-active
			//3    TotalAHSLength
			//4    DataSegmentLength
			//5    DataSegmentLength
			//6    DataSegmentLength
			//7
			//8    ISID
			//9    ISID
			//a    ISID
			//b    ISID
			//c    ISID
			//d    ISID
			//e    TSIH
			//f    TSIH
			//14   StatSN
			//15   StatSN
			//17   ExpCmdSN
			//18   ExpCmdSN
			//20   MaxCmdSN
			//21   MaxCmdSN
			//24   Status-Class
			//25   Status-Detail

			_Continue = ((opcodeData1[0] & 0x40) == 0x40);
			// Same layout as the request: 0x40 is Continue, bits 2-3 hold the current stage and
			// bits 0-1 the next stage; a value of 2 in either makes the constructor throw.
			byte currentStage = (byte) ((opcodeData1[0] >> 2) & 0x3);
			byte nextStage = (byte) (opcodeData1[0] & 0x3);
			InvalidCommandException.Throw(!Enum.IsDefined(typeof(Enums.Stage), (Enums.Stage) currentStage));
			InvalidCommandException.Throw(!Enum.IsDefined(typeof(Enums.Stage), (Enums.Stage) nextStage));
			_CurrentStage = (Enums.Stage) currentStage;
			_NextStage = (Enums.Stage) nextStage;
			_VersionMax = opcodeData1[1];
			_VersionActive = opcodeData1[2];
			// ISID is rebuilt from six big-endian bytes into the low 48 bits; TSIH comes from the
			// last two bytes of the 8-byte block, which are header bytes 14-15.
			_ISID = BitConverter.ToUInt64(new byte[] { opcodeData2[5], opcodeData2[4], opcodeData2[3], opcodeData2[2], opcodeData2[1], opcodeData2[0], 0, 0 }, 0);
			_TSIH = BitConverter.ToUInt16(new byte[] { opcodeData2[7], opcodeData2[6] }, 0);
			// Offsets 16 and 17 of the third block are header bytes 36 and 37.
			_StatusClass = opcodeData3[16];
			_StatusDetail = opcodeData3[17];
		}

		public bool Continue { get { return _Continue; } set { _Continue = value; } }
		/// <summary>
		/// Transit maps to the base Final flag rather than a field of its own, so setting it
		/// changes the 0x80 bit in ToStream output.
		/// </summary>
		public bool Transit { get { return Final; } set { Final = value; } }
		public Enums.Stage CurrentStage { get { return _CurrentStage; } set { _CurrentStage = value; } }
		public Enums.Stage NextStage { get { return _NextStage; } set { _NextStage = value; } }
		public byte VersionMax { get { return _VersionMax; } set { _VersionMax = value; } }
		public byte VersionActive { get { return _VersionActive; } set { _VersionActive = value; } }
		public ulong ISID { get { return _ISID; } set { _ISID = value; } }
		public ushort TSIH { get { return _TSIH; } set { _TSIH = value; } }
		public byte StatusClass { get { return _StatusClass; } set { _StatusClass = value; } }
		public byte StatusDetail { get { return _StatusDetail; } set { _StatusDetail = value; } }
		/// <summary>
		/// The getter reparses DataSegment on every read; the setter replaces DataSegment.
		/// </summary>
		public IEnumerable<KeyValuePair<string, string>> KeyValuePairs { get { return DataSegmentHelper.GetKeyValuePairs(DataSegment); } set { DataSegment = DataSegmentHelper.GetBytes(value); } }

		protected override byte[] GetOpcodeData1()
		{
			byte[] opcodeData1 = new byte[3];
			// Both stage values are masked to two bits, so an enum value above 3 set through the
			// property loses its high bits here.
			opcodeData1[0] = (byte) ((_Continue ? 0x40 : 0) | ((byte) _NextStage & 0x3) | ((((byte) _CurrentStage) & 0x3) << 2));
			opcodeData1[1] = _VersionMax;
			opcodeData1[2] = _VersionActive;
			return opcodeData1;
		}
		protected override byte[] GetOpcodeData2()
		{
			byte[] opcodeData2 = new byte[8];
			// Only six ISID bytes are sent, so bits above 48 are dropped.
			opcodeData2[0] = (byte) (_ISID >> 40);
			opcodeData2[1] = (byte) (_ISID >> 32);
			opcodeData2[2] = (byte) (_ISID >> 24);
			opcodeData2[3] = (byte) (_ISID >> 16);
			opcodeData2[4] = (byte) (_ISID >> 8);
			opcodeData2[5] = (byte) (_ISID);
			opcodeData2[6] = (byte) (_TSIH >> 8);
			opcodeData2[7] = (byte) (_TSIH);
			return opcodeData2;
		}
		protected override byte[] GetOpcodeData3Part()
		{
			// Every other byte of the 28-byte block stays zero in this method.
			byte[] opcodeData3 = new byte[28];
			opcodeData3[16] = _StatusClass;
			opcodeData3[17] = _StatusDetail;
			return opcodeData3;
		}
	}
}
