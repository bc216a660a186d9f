/*
 * Reads a packet capture from a stream. The constructor consumes the 24-byte global header at
 * once. Each record is then four 32-bit fields followed by the captured bytes. Every number is
 * decoded by BitConverter in the machine's own byte order, through the shared ReadBytes loop.
 */
using System;
using System.IO;

namespace LanteVio.Formats.Pcap {
	// Simple implementation to get up and running (no headers, no endian conversion...). It can be extended if required.
	public class PcapStream {
		public class Record {
			public TimeSpan TimeStamp { get; set; }
			public uint TotalLength { get; set; }
			public byte[] Data { get; set; }
			public Record() { }
		}
		Stream _Stream;
		public PcapStream(Stream s) {
			_Stream = s;
			ReadHeader();
		}

		/// <summary>
		/// The seven fields total 4+2+2+4+4+4+4 = 24 bytes; they are read only to move the stream
		/// past the header and are then discarded.
		/// </summary>
		void ReadHeader() {
			uint magicNumber = ReadUInt32(); //0xa1b2c3d4
			ushort versionMajor = ReadUInt16(); //2
			ushort versionMinor = ReadUInt16(); //4
			int thiszone = ReadInt32(); //0
			uint sigfigs = ReadUInt32(); //0
			uint snaplen = ReadUInt32(); //65535
			uint network = ReadUInt32(); //1
		}

		Record ReadRecord() {
			uint timestamp_seconds = ReadUInt32();
			uint timestamp_microseconds = ReadUInt32();
			uint capturedLength = ReadUInt32();
			uint totalLength = ReadUInt32();
			// Only capturedLength bytes follow the record header, so Data can be shorter than
			// TotalLength.
			byte[] data = ReadBytes((int) capturedLength);

			Record record = new Record();
			// Microseconds are truncated to milliseconds, so 1500 µs becomes 1 ms.
			record.TimeStamp = new TimeSpan(0, 0, 0, (int) timestamp_seconds, (int)(timestamp_microseconds / 1000));
			record.TotalLength = totalLength;
			record.Data = data;
			return record;
		}

		public byte[] ReadBytes(int count) {
			byte[] data = new byte[count];
			int i = 0;
			// Stream.Read may return fewer bytes than asked, so the loop keeps reading until count
			// bytes have arrived; a zero return before then throws.
			while (i < count) {
				int read = _Stream.Read(data, i, count - i);
				if (read == 0) {
					throw new Exception(); //end-of-file
				}
				i += read;
			}
			return data;
		}
		int ReadInt32() {
			return BitConverter.ToInt32(ReadBytes(sizeof(int)), 0);
		}
		uint ReadUInt32() {
			return BitConverter.ToUInt32(ReadBytes(sizeof(uint)), 0);
		}
		ushort ReadUInt16() {
			return BitConverter.ToUInt16(ReadBytes(sizeof(ushort)), 0);
		}
	}
}
