/*
 * Holds the ordered data elements of one group parsed from an HBCI message and joins them with
 * commas for display.
 */
using System;
using System.Collections.Generic;

namespace LanteVio.Protocols.HBCI
{
	public class DataElementGroup
	{
		public DataElementGroup()
		{
			Elements = new List<string>();
		}

		public List<String> Elements { get; set; }

		public override string ToString()
		{
			String ret = "";
			foreach (var s in Elements)
			{
				if (!string.IsNullOrEmpty(ret))
					ret += ", ";

				ret += s;
			}
			return ret;
		}
	}
}
