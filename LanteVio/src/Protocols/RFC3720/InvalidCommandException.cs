/*
 * Exception for malformed or unsupported PDUs, with a helper that throws when its condition holds.
 */
using System;

namespace LanteVio.Protocols.RFC3720
{
	public class InvalidCommandException : Exception
	{
		public InvalidCommandException() { }
		public static void Throw(bool doThrow)
		{
			if (doThrow) throw new InvalidCommandException();
		}
	}
}
