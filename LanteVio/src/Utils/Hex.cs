/*
 * Converts between hex text and byte arrays, compares arrays by value and renders an array as C#
 * source; each method stands alone with no shared state.
 */
using System;
using System.Collections.Generic;

namespace LanteVio.Utils
{
	public static class Hex
	{
		public static byte[] ToByte(string data)
		{
			List<byte> bytes = new List<byte>();
			// Expects an even number of hex digits with no separators: "0aFF" gives 0x0A, 0xFF,
			// and an odd count throws when data[i + 1] runs past the end.
			for (int i = 0; i < data.Length; i += 2) {
				bytes.Add((byte) ((int.Parse("" + data[i], System.Globalization.NumberStyles.HexNumber) << 4) | int.Parse("" + data[i + 1], System.Globalization.NumberStyles.HexNumber)));
			}
			return bytes.ToArray();
		}
		public static string ToHex(byte[] data)
		{
			string result = "";
			foreach (byte b in data) {
				result += b.ToString("x2");
			}
			return result;
		}
		public static bool CompareBuffer(byte[] data1, byte[] data2)
		{
			// Two nulls count as equal; one null, or arrays of different lengths, count as
			// unequal.
			if (data1 == null && data2 == null) return true;
			if (data1 == null || data2 == null || data1.Length != data2.Length) return false;
			for (int i = 0; i < data1.Length; i++) {
				if (data1[i] != data2[i]) return false;
			}
			return true;
		}
		public static string ToArrayCode(byte[] data) {
			string separator = ", ";
			string bytes = "";
			foreach (byte b in data) {
				bytes += "0x" + b.ToString("x02") + separator;
			}
			// Removes the trailing separator, so { 1, 255 } prints as "new byte[] { 0x01, 0xff
			// };".
			if (bytes.EndsWith(separator)) bytes = bytes.Remove(bytes.Length - separator.Length);
			return "new byte[] { " + bytes + " };";
		}
	}
}
