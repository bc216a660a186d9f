namespace LanteVio.Smb
{
	/// <summary>
	/// Thrown when smbclient reports NT_STATUS_HOST_UNREACHABLE.
	/// </summary>
	public class SmbHostUnreachableException : SmbException
	{
		public SmbHostUnreachableException()
			: base("host unreachable")
		{

		}
	}
}
