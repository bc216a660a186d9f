/*
 * Converts login and text key=value parameters between pairs and data-segment bytes. It also
 * defines the enum values that the PDU classes check and cast against.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LanteVio.Protocols.RFC3720
{
	public static class DataSegmentHelper
	{
		public static byte[] GetBytes(IEnumerable<KeyValuePair<string, string>> keyValuePairs)
		{
			// A null sequence gives an empty segment. Otherwise each pair becomes UTF-8
			// "key=value" plus a terminating 0 byte, so ("A","1") yields 'A', '=', '1', 0.
			if (keyValuePairs == null) return new byte[0];
			System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
			System.IO.BinaryWriter binaryWriter = new System.IO.BinaryWriter(memoryStream);
			foreach (KeyValuePair<string, string> keyValuePair in keyValuePairs) {
				// BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix.
				binaryWriter.Write(Encoding.UTF8.GetBytes(keyValuePair.Key + "=" + keyValuePair.Value));
				binaryWriter.Write((byte) 0);
			}
			binaryWriter.Flush();
			return memoryStream.ToArray();
		}
		public static List<KeyValuePair<string, string>> GetKeyValuePairs(byte[] dataSegment) {
			List<KeyValuePair<string, string>> keyValuePairs = new List<KeyValuePair<string, string>>();
			int start = 0;
			while (true) {
				int i = start;
				// Each pair ends at the next 0 byte. Bytes after the last 0 are ignored, and
				// entries without '=' are skipped.
				start = Array.IndexOf(dataSegment, (byte) 0, start);
				if (start == -1) break;
				string keyValuePair = Encoding.UTF8.GetString(dataSegment, i, start - i);
				int j = keyValuePair.IndexOf('=');
				if (j != -1) {
					// Splitting at the first '=' keeps any later '=' in the value; duplicate keys
					// are all kept, in order.
					keyValuePairs.Add(new KeyValuePair<string, string>(keyValuePair.Substring(0, j), keyValuePair.Substring(j + 1, keyValuePair.Length - j - 1)));
				}
				start++;
			}
			return keyValuePairs;
		}
	}

	public class Enums
	{
		//3720 12.1
		public enum Stage
		{
			SecurityNegotiation = 0,
			LoginOperationalNegotiation = 1,
			/// <summary>
			/// The values skip 2, so Enum.IsDefined in the login constructors rejects a stage field
			/// of 2.
			/// </summary>
			FullFeaturePhase = 3,
		}
		//3720 12.13
		public enum SCSITaskAttribute
		{
			Untagged = 0,
			Simple = 1,
			Ordered = 2,
			HeadOfQueue = 3,
			ACA = 4,
		}
		//3720 12.12
		public enum SAM2Status
		{
			None = -1,
			Good = 0x00,
			CheckCondition = 0x02,
			Busy = 0x08,
			ReservationConflict = 0x18,
			TaskSetFull = 0x28,
			ACAActive = 0x30,
			TaskAborted = 0x40,
		}
		//3720 12.14
		public enum BufferState
		{
			Ok = 0,
			Overflow = 1,
			Underflow = 2,
		}
		//3720 12.15
		public enum LogoutReason
		{
			CloseSession = 0,
			CloseConnection = 1,
			RecoverConnection = 2,
		}
		//3720 12.16
		public enum LogoutResponse
		{
			Success = 0,
			CIDNotFound = 1,
			ConnectionRecoveryNotSupported = 2,
			CleanupFailed = 3,
		}
	}
}
