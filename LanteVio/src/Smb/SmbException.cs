using System;

namespace LanteVio.Smb
{
	/// <summary>
	/// Base of the errors that SmbClient reads from smbclient's output.
	/// </summary>
	public class SmbException : Exception
	{
		public SmbException(string message)
			: base(message)
		{

		}
	}
}
