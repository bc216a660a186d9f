using System.Windows.Forms;

namespace sipwin
{
	/// <summary>Abstract page control class</summary>
	public abstract class Page :Control
	{
		/// <summary>call on tab active changed</summary>
		/// <param name="active">status</param>
		public abstract void onPageActiveChanged(bool active);
	}
}
