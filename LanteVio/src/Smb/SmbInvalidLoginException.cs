namespace LanteVio.Smb
{
	/// <summary>
	/// Thrown when smbclient reports NT_STATUS_LOGON_FAILURE on session setup.
	/// </summary>
	public class SmbInvalidLoginException : SmbException
	{
		public SmbInvalidLoginException()
			: base("invalid login")
		{

		}
	}
}
