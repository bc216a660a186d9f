/*
 * Collects Key=[Value] pairs from free text into a dictionary.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LanteVio.Utils
{
	public static class Text
	{
		/// <summary>
		/// Reads Key=[Value] pairs, for example "Domain=[WORKGROUP] OS=[Unix]".
		/// </summary>
		public static Dictionary<string, string> GetProperties(string text)
		{
			Dictionary<string, string> ret = new Dictionary<string, string>();
			// Null reads as empty text, a value ends at the first ']', and a key seen twice keeps
			// its last value.
			foreach (Match m in Regex.Matches(text ?? "", @"(\w+)=\[([^\]]*)\]"))
				ret[m.Groups[1].Value] = m.Groups[2].Value;
			return ret;
		}
	}
}
