/*
 * Signals that smbclient reported the share connection as access denied.
 */
namespace LanteVio.Smb
{
	public class SmbAccessDeniedException :SmbException
	{
		public SmbAccessDeniedException()
			: base("access denied")
		{

		}
	}
}
