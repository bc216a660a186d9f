/*
 * Parses a login request's fields from the three opcode blocks that BasicHeaderSegment slices out
 * of the header. It also writes those fields back into fresh blocks for ToStream. The key=value
 * login text lives in the data segment and is read and written through DataSegmentHelper. Sequence
 * numbers come from the Request base class, which also writes them on output.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LanteVio.Protocols.RFC3720
{
	public class LoginRequest : Request
	{
		bool _Continue;
		Enums.Stage _CurrentStage;
		Enums.Stage _NextStage;
		byte _VersionMin;
		byte _VersionMax;
		ulong _ISID;
		ushort _TSIH;
		ushort _CID;

		public LoginRequest(Info info, byte[] opcodeData1, byte[] opcodeData2, byte[] opcodeData3, byte[] dataSegment) : base(info, opcodeData3, dataSegment)
		{
			//0         C       T       Reserved        CSG     NSG
			//1     Version-max
			//2     Version-min
			//3     TotalAHSLength
			//4     DataSegmentLength
			//5     DataSegmentLength
			//6     DataSegmentLength
			//7
			//8     ISID
			//9 (ISID)
			//a (ISID)
			//b (ISID)
			//c (ISID)
			//d (ISID)
			//e TSIH
			//f TSIH
			//20 CID

			_Continue = ((opcodeData1[0] & 0x40) == 0x40);
			// Continue is bit 0x40, the current stage is bits 2-3 and the next stage is bits 0-1;
			// a byte of 0x47 gives Continue true, current stage 1 and next stage 3.
			byte currentStage = (byte) ((opcodeData1[0] >> 2) & 0x3);
			byte nextStage = (byte) (opcodeData1[0] & 0x3);
			// Stage value 2 is not defined in Enums.Stage, so either field holding it makes the
			// constructor throw.
			InvalidCommandException.Throw(!Enum.IsDefined(typeof(Enums.Stage), (Enums.Stage) currentStage));
			InvalidCommandException.Throw(!Enum.IsDefined(typeof(Enums.Stage), (Enums.Stage) nextStage));
			_CurrentStage = (Enums.Stage) currentStage;
			_NextStage = (Enums.Stage) nextStage;
			_VersionMax = opcodeData1[1];
			_VersionMin = opcodeData1[2];
			// The six ISID bytes (header bytes 8-13) are reversed into the low six bytes of a
			// little-endian ulong, which leaves its top two bytes zero.
			_ISID = BitConverter.ToUInt64(new byte[] { opcodeData2[5], opcodeData2[4], opcodeData2[3], opcodeData2[2], opcodeData2[1], opcodeData2[0], 0, 0 }, 0);
			_TSIH = BitConverter.ToUInt16(new byte[] { opcodeData2[7], opcodeData2[6] }, 0);
			// CID sits big-endian in the first two bytes of the third block, which are header
			// bytes 20-21.
			_CID = BitConverter.ToUInt16(new byte[] { opcodeData3[1], opcodeData3[0] }, 0);
		}

		public bool Continue { get { return _Continue; } set { _Continue = value; } }
		/// <summary>
		/// Transit is the base Final flag, which ToStream writes as bit 0x80 of header byte 1.
		/// </summary>
		public bool Transit { get { return Final; } set { Final = value; } }
		public Enums.Stage CurrentStage { get { return _CurrentStage; } set { _CurrentStage = value; } }
		public Enums.Stage NextStage { get { return _NextStage; } set { _NextStage = value; } }
		public byte VersionMin { get { return _VersionMin; } set { _VersionMin = value; } }
		public byte VersionMax { get { return _VersionMax; } set { _VersionMax = value; } }
		public ulong ISID { get { return _ISID; } set { _ISID = value; } }
		public ushort TSIH { get { return _TSIH; } set { _TSIH = value; } }
		public ushort CID { get { return _CID; } set { _CID = value; } }
		/// <summary>
		/// The getter reparses DataSegment on every read; the setter replaces DataSegment entirely.
		/// </summary>
		public IEnumerable<KeyValuePair<string, string>> KeyValuePairs { get { return DataSegmentHelper.GetKeyValuePairs(DataSegment); } set { DataSegment = DataSegmentHelper.GetBytes(value); } }

		protected override byte[] GetOpcodeData1()
		{
			byte[] opcodeData1 = new byte[3];
			opcodeData1[0] = (byte) ((_Continue ? 0x40 : 0) | ((byte) _NextStage & 0x3) | ((((byte) _CurrentStage) & 0x3) << 2));
			opcodeData1[1] = _VersionMax;
			opcodeData1[2] = _VersionMin;
			return opcodeData1;
		}
		protected override byte[] GetOpcodeData2()
		{
			byte[] opcodeData2 = new byte[8];
			// Only the low 48 bits of ISID are written, so higher bits set through the property
			// are lost.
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
			// Request.GetOpcodeData3 then writes CmdSN and ExpStatSN into bytes 4-11 of this
			// array; all other bytes besides the CID stay zero.
			byte[] opcodeData3 = new byte[28];
			opcodeData3[0] = (byte) (_CID >> 8);
			opcodeData3[1] = (byte) (_CID);
			return opcodeData3;
		}
	}
}
